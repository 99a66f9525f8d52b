/*
 * Loads two files from a folder under the user's Documents directory and draws them with GDI+ on a
 * chart window. A comma-separated trade file becomes TradeRecord values, which DrawTradeLevels
 * turns into shaded risk and reward boxes, level lines, price tags, side markers and captions. A
 * JSON settings file becomes an OverlaySettings object, which DrawOverlayPanel renders either as a
 * centred summary table or, in visual mode with a details block, as a fixed-width decision panel.
 * Each loader keeps its own lock and skips re-parsing while the file's full path, UTC write time
 * and length all match the last successful load. A failed read keeps the previous data. Draw calls
 * read snapshots taken under the locks, so loading and drawing can run on different threads.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using TradingPlatform.BusinessLayer.Chart;

namespace Trading
{
    /// <summary>
    /// Static holder for two independent caches, trades and settings, each guarded by its own lock
    /// object. Every read or write of a cache's fields in this class happens inside that cache's
    /// lock.
    /// </summary>
    internal static class ChartOverlay
    {
        /// <summary>
        /// Guards trades, tradesPath, tradesWriteTime and tradesLength together, so a reader never
        /// sees a list paired with another file's key.
        /// </summary>
        private static readonly object tradesLock = new object();
        /// <summary>
        /// Replaced as a whole by LoadTrades and never edited in place. It starts empty rather than
        /// null, so GetTradesFor and TradeCount work before any file has been loaded.
        /// </summary>
        private static List<TradeRecord> trades = new List<TradeRecord>();
        /// <summary>
        /// Full path of the file behind the current list. Together with the write time and length
        /// it forms the cache key that LoadTrades compares against. It stays null until the first
        /// successful load.
        /// </summary>
        private static string tradesPath;
        private static DateTime tradesWriteTime;
        private static long tradesLength;

        /// <summary>
        /// Guards settings and its three key fields, the same way tradesLock guards the trade
        /// cache.
        /// </summary>
        private static readonly object settingsLock = new object();
        /// <summary>
        /// Null until LoadSettings finishes a full parse. DrawOverlayPanel draws nothing while it
        /// is null.
        /// </summary>
        private static OverlaySettings settings;
        private static string settingsPath;
        private static DateTime settingsWriteTime;
        private static long settingsLength;

        /// <summary>
        /// Counts the records kept from the last successful load across all symbols, not just one
        /// chart's symbol. Lines skipped during parsing are not counted.
        /// </summary>
        public static int TradeCount
        {
            get
            {
                lock (tradesLock)
                {
                    return trades.Count;
                }
            }
        }

        /// <summary>
        /// Full path of the trade file currently cached, or null if no load has succeeded yet.
        /// </summary>
        public static string LoadedPath
        {
            get
            {
                lock (tradesLock)
                {
                    return tradesPath;
                }
            }
        }

        /// <summary>
        /// Builds the per-symbol trade file path as Documents, then a resource folder name, then
        /// the symbol followed by a resource suffix. It returns null for a null or empty symbol. It
        /// does not check that the folder or file exists, which is left to LoadTrades.
        /// </summary>
        public static string BuildTradesFilePath(string symbol)
        {
            if (string.IsNullOrEmpty(symbol))
                return null;

            // GetFolderPath resolves the current user's Documents folder each time it is called,
            // so this path follows that user's profile.
            string documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            string folder = Path.Combine(documents, Resources.TextResources.Dk());
            return Path.Combine(folder, symbol + Resources.TextResources.DL());
        }

        /// <summary>
        /// Reads the trade CSV into a new list and swaps it in under tradesLock. Nothing happens
        /// for a null or empty path, a missing file, an unchanged file or a read failure. It is
        /// meant to be called repeatedly, for example before drawing, because an unchanged file
        /// costs only a FileInfo lookup.
        /// </summary>
        public static void LoadTrades(string path)
        {
            if (string.IsNullOrEmpty(path))
                return;

            // The FileInfo constructor throws on malformed paths such as invalid characters. That
            // case, like a missing file, returns before the lock is taken and leaves the cache as
            // it was.
            FileInfo file;
            try
            {
                file = new FileInfo(path);
                if (!file.Exists)
                    return;
            }
            catch
            {
                return;
            }

            // The lock is held through the whole read and parse. Concurrent callers of TradeCount,
            // LoadedPath or GetTradesFor wait until the new list is in place.
            lock (tradesLock)
            {
                // The file counts as unchanged only when the full path matches ignoring case and
                // the UTC write time and byte length are both equal. A rewrite that keeps the same
                // size within the same timestamp tick would not be seen.
                if (trades != null
                    && string.Equals(tradesPath, file.FullName, StringComparison.OrdinalIgnoreCase)
                    && tradesWriteTime == file.LastWriteTimeUtc
                    && tradesLength == file.Length)
                {
                    return; // deja charge pour ce fichier (inchange)
                }

                // Records go into a fresh list so that an exception halfway through leaves the
                // published list untouched.
                var loaded = new List<TradeRecord>();
                try
                {
                    using (var reader = new StreamReader(file.FullName))
                    {
                        // The first line is always discarded as a header, whatever it holds. A
                        // file without a header loses its first trade.
                        reader.ReadLine(); // en-tete
                        string line;
                        while ((line = reader.ReadLine()) != null)
                        {
                            if (string.IsNullOrWhiteSpace(line))
                                continue;

                            // A plain split with no quote handling. A field that itself contains a
                            // comma shifts every later column.
                            string[] parts = line.Split(',');
                            // Columns 0 to 10 are required. Shorter lines are skipped silently
                            // rather than failing the load.
                            if (parts.Length < 11)
                                continue;

                            TradeRecord record = default(TradeRecord);
                            // A line whose first column is not a parseable time is skipped.
                            // TradeRecord is a struct, so the out argument writes straight into
                            // this local copy's field.
                            if (!TryParseTime(parts[0], out record.EntryTime))
                                continue;
                            record.Symbol = parts[1];
                            record.Side = parts[2];
                            // Price columns that are empty or unreadable become 0 through
                            // ParseDouble rather than skipping the line. A 0 price then maps to
                            // the chart's Y for zero when drawn.
                            record.EntryPrice = ParseDouble(parts[3]);
                            record.StopPrice = ParseDouble(parts[4]);
                            record.Target1 = ParseDouble(parts[5]);
                            record.Target2 = ParseDouble(parts[6]);
                            record.Target3 = ParseDouble(parts[7]);
                            record.Target4 = ParseDouble(parts[8]);
                            // Rank goes through double and is truncated toward zero, so "3.9"
                            // becomes 3 and "-2.5" becomes -2.
                            record.Rank = (int)ParseDouble(parts[9]);
                            record.Kind = parts[10];

                            // Exit data is read only from lines with 15 or more columns. Column 11
                            // is never read. Lines with 11 to 14 columns keep Label null and
                            // HasExit false.
                            if (parts.Length >= 15)
                            {
                                record.Label = parts[12];
                                record.ExitPrice = ParseDouble(parts[13]);
                                // HasExit needs all three conditions: an exit time that parses, a
                                // non-empty label, and a label that differs, ignoring case, from
                                // one resource string. ExitTime is still filled when the time
                                // parses even if HasExit ends up false.
                                record.HasExit = TryParseTime(parts[14], out record.ExitTime)
                                    && !string.IsNullOrEmpty(record.Label)
                                    && !string.Equals(record.Label, Resources.TextResources.Dl(), StringComparison.OrdinalIgnoreCase);
                            }

                            loaded.Add(record);
                        }
                    }
                }
                catch
                {
                    // Any IO or parse exception drops the partial list and leaves the key
                    // unchanged, so the next call tries the same file again.
                    return; // fichier illisible : on conserve l'etat precedent
                }

                // The list and its key are published together and only after the whole file
                // parsed. The length and time come from the FileInfo state read at the Exists
                // check, because FileInfo keeps the attributes it first loaded.
                trades = loaded;
                tradesPath = file.FullName;
                tradesWriteTime = file.LastWriteTimeUtc;
                tradesLength = file.Length;
            }
        }

        /// <summary>
        /// Returns a new list holding copies of the matching TradeRecord structs, so the caller can
        /// change or keep it without touching the cache. The match ignores case. A null or empty
        /// symbol gives an empty list without taking the lock.
        /// </summary>
        public static List<TradeRecord> GetTradesFor(string symbol)
        {
            List<TradeRecord> result = new List<TradeRecord>();
            if (string.IsNullOrEmpty(symbol))
                return result;

            lock (tradesLock)
            {
                // A linear scan over all cached records on every call. The cost grows with the
                // file size, not with the number of trades for this symbol.
                for (int i = 0; i < trades.Count; i++)
                {
                    TradeRecord record = trades[i];
                    if (string.Equals(record.Symbol, symbol, StringComparison.OrdinalIgnoreCase))
                        result.Add(record);
                }
            }

            return result;
        }

        /// <summary>
        /// Draws every cached trade for the symbol onto the chart: a faint risk box and reward box,
        /// the entry, stop, first-target and second-target lines, price tags for stop and second
        /// target, a side triangle, and a caption box with the reward-to-risk ratio. It draws
        /// nothing when the graphics object, window or converter is missing, the symbol is empty,
        /// or no trades match.
        /// </summary>
        public static void DrawTradeLevels(Graphics graphics, IChartWindow chartWindow, string symbol, Font font)
        {
            if (graphics == null
                || chartWindow == null
                || chartWindow.CoordinatesConverter == null)
                return;

            if (string.IsNullOrEmpty(symbol))
                return;

            // Takes a copy under tradesLock, so the drawing below runs without holding the lock
            // even if LoadTrades swaps the list meanwhile.
            List<TradeRecord> records = GetTradesFor(symbol);
            if (records.Count == 0)
                return;

            // Marker colours, one per trade kind. The same RGB values for selection, skip, IB and
            // IB-selection come back in the bucket breakdown row of DrawDecisionPanel.
            Color entryColor = Color.FromArgb(255, 255, 80, 200);        // magenta
            Color selectionColor = Color.FromArgb(255, 80, 220, 240);    // cyan
            Color skipColor = Color.FromArgb(255, 255, 200, 50);         // jaune
            Color ibColor = Color.FromArgb(255, 150, 255, 80);           // lime
            Color ibSelectionColor = Color.FromArgb(255, 255, 130, 50);  // orange
            Color stopColor = Color.FromArgb(230, 255, 80, 80);          // rouge
            Color target1Color = Color.FromArgb(230, 120, 220, 120);     // vert clair
            Color target2Color = Color.FromArgb(230, 60, 200, 60);       // vert

            Color textColor = Color.FromArgb(255, 255, 255, 255);
            // Dark, mostly opaque fills for the caption box, paired with the marker colours above.
            // The kind test picks a marker colour and its box colour together.
            Color entryBoxColor = Color.FromArgb(220, 40, 10, 60);
            Color selectionBoxColor = Color.FromArgb(220, 10, 40, 60);
            Color skipBoxColor = Color.FromArgb(220, 60, 40, 0);
            Color ibBoxColor = Color.FromArgb(220, 30, 60, 10);
            Color ibSelectionBoxColor = Color.FromArgb(220, 70, 30, 0);

            // Pens and the text brush shared by all records are created once per call and disposed
            // when the loop ends. The 4px white halo pen is drawn under each thinner coloured line
            // to outline it against the chart.
            using (var stopPen = new Pen(stopColor, 1.8f) { DashStyle = DashStyle.Dash })
            using (var target1Pen = new Pen(target1Color, 1.8f) { DashStyle = DashStyle.Dash })
            using (var target2Pen = new Pen(target2Color, 1.8f) { DashStyle = DashStyle.Dash })
            using (var haloPen = new Pen(Color.White, 4f))
            using (var textBrush = new SolidBrush(textColor))
            {
                for (int i = 0; i < records.Count; i++)
                {
                    TradeRecord record = records[i];

                    // Kinds are compared ignoring case against resource strings. IB and
                    // IB-selection each accept either of two resource values.
                    bool isSelection = string.Equals(record.Kind, Resources.TextResources.DM(), StringComparison.OrdinalIgnoreCase);
                    bool isSkip = string.Equals(record.Kind, Resources.TextResources.Dm(), StringComparison.OrdinalIgnoreCase);
                    bool isIb = string.Equals(record.Kind, Resources.TextResources.DN(), StringComparison.OrdinalIgnoreCase)
                                || string.Equals(record.Kind, Resources.TextResources.Dn(), StringComparison.OrdinalIgnoreCase);
                    bool isIbSelection = string.Equals(record.Kind, Resources.TextResources.DO(), StringComparison.OrdinalIgnoreCase)
                                         || string.Equals(record.Kind, Resources.TextResources.Do(), StringComparison.OrdinalIgnoreCase);

                    // Precedence is IB-selection, then IB, then skip, then selection, then the
                    // default entry colours. A Kind that matches none of them, including null,
                    // draws in the default colours.
                    Color markerColor = isIbSelection ? ibSelectionColor : (isIb ? ibColor : (isSkip ? skipColor : (isSelection ? selectionColor : entryColor)));
                    Color boxColor = isIbSelection ? ibSelectionBoxColor : (isIb ? ibBoxColor : (isSkip ? skipBoxColor : (isSelection ? selectionBoxColor : entryBoxColor)));

                    // Only a Side equal to one resource string, ignoring case, counts as long. Any
                    // other value, including null, is drawn as short.
                    bool isLong = string.Equals(record.Side, Resources.TextResources.DP(), StringComparison.OrdinalIgnoreCase);

                    double startX = chartWindow.CoordinatesConverter.GetChartX(record.EntryTime);
                    // Without a confirmed exit, the box spans a fixed 90 minutes after entry. With
                    // HasExit it ends at ExitTime.
                    DateTime endTime = record.HasExit ? record.ExitTime : record.EntryTime.AddMinutes(90d);
                    double endX = chartWindow.CoordinatesConverter.GetChartX(endTime);
                    // Keeps very short or reversed spans visible. For example, startX 100 and endX
                    // 120 is within 30px, so endX becomes 180. The same happens when the exit time
                    // falls before the entry.
                    if (endX <= startX + 30d)
                        endX = startX + 80d; // garantit une largeur minimale visible

                    double entryY = chartWindow.CoordinatesConverter.GetChartY(record.EntryPrice);
                    double stopY = chartWindow.CoordinatesConverter.GetChartY(record.StopPrice);
                    // The reward zone and the target tag use only the second target. Target3 and
                    // Target4 are parsed but not drawn here.
                    double targetY = chartWindow.CoordinatesConverter.GetChartY(record.Target2);

                    // Zones semi-transparentes (perte en rouge, profit en vert)
                    Color riskColor = Color.FromArgb(18, 255, 80, 80);
                    Color rewardColor = Color.FromArgb(18, 100, 220, 100);
                    using (var riskBrush = new SolidBrush(riskColor))
                    {
                        // Screen Y grows downward, and for a short trade the stop sits above the
                        // entry, so min and max keep the height non-negative. With entryY 200 and
                        // stopY 240 the box starts at 200 and is 40px tall.
                        float top = (float)Math.Min(entryY, stopY);
                        float bottom = (float)Math.Max(entryY, stopY);
                        graphics.FillRectangle(riskBrush, (float)startX, top, (float)(endX - startX), bottom - top);
                    }
                    using (var rewardBrush = new SolidBrush(rewardColor))
                    {
                        float top = (float)Math.Min(entryY, targetY);
                        float bottom = (float)Math.Max(entryY, targetY);
                        graphics.FillRectangle(rewardBrush, (float)startX, top, (float)(endX - startX), bottom - top);
                    }

                    using (var entryPen = new Pen(markerColor, 1.4f) { DashStyle = DashStyle.Dot })
                    {
                        // The halo is drawn first and the dotted pen over it, so the white shows
                        // through the gaps between dots.
                        graphics.DrawLine(haloPen, (float)startX, (float)entryY, (float)endX, (float)entryY);
                        graphics.DrawLine(entryPen, (float)startX, (float)entryY, (float)endX, (float)entryY);
                    }

                    // Each level line converts its own price to Y through the converter. The stop
                    // and second-target Y values computed above are reused only for the boxes and
                    // tags.
                    DrawLevelLine(graphics, chartWindow, startX, endX, record.StopPrice, stopPen, haloPen);
                    DrawLevelLine(graphics, chartWindow, startX, endX, record.Target1, target1Pen, haloPen);
                    DrawLevelLine(graphics, chartWindow, startX, endX, record.Target2, target2Pen, haloPen);

                    // A fixed 5.5pt font in the caller's font family for the price tags, created
                    // and disposed once per record.
                    var tagFont = new Font(font.FontFamily, 5.5f, FontStyle.Regular);
                    // Tags start 1px right of the box's right edge and are centred vertically on
                    // their line. The text is a resource prefix followed by the price in a
                    // resource format.
                    DrawPriceTag(graphics,
                        tagFont,
                        textBrush,
                        endX + 1d,
                        stopY,
                        string.Concat(Resources.TextResources.Dp(), record.StopPrice.ToString(Resources.TextResources.bQ())),
                        Color.FromArgb(180, 180, 30, 30));
                    DrawPriceTag(graphics,
                        tagFont,
                        textBrush,
                        endX + 1d,
                        targetY,
                        string.Concat(Resources.TextResources.DQ(), record.Target2.ToString(Resources.TextResources.bQ())),
                        Color.FromArgb(180, 30, 110, 30));
                    tagFont.Dispose();

                    // Recomputes the same value as entryY, from the same price and converter.
                    double markerY = chartWindow.CoordinatesConverter.GetChartY(record.EntryPrice);
                    // With markerY 300, a long trade gets its tip at 286 and its base at 275: the
                    // triangle sits 14px above the entry line and points down at it. A short trade
                    // gets the tip at 314 and the base at 325, below the line and pointing up.
                    double offset = isLong ? -14 : 14;
                    PointF[] triangle = isLong
                        ? new PointF[]
                          {
                              new PointF((float)startX, (float)(markerY + offset)),
                              new PointF((float)(startX - 7d), (float)(markerY + offset - 11d)),
                              new PointF((float)(startX + 7d), (float)(markerY + offset - 11d))
                          }
                        : new PointF[]
                          {
                              new PointF((float)startX, (float)(markerY + offset)),
                              new PointF((float)(startX - 7d), (float)(markerY + offset + 11d)),
                              new PointF((float)(startX + 7d), (float)(markerY + offset + 11d))
                          };
                    using (var outlinePen = new Pen(Color.White, 2.5f))
                    using (var markerBrush = new SolidBrush(markerColor))
                    {
                        // The white outline is drawn first and the fill over it. The fill covers
                        // the inner half of the 2.5px stroke, leaving a thin white border.
                        graphics.DrawPolygon(outlinePen, triangle);
                        graphics.FillPolygon(markerBrush, triangle);
                    }

                    // Info-bulle
                    string caption = isIbSelection
                                     ? Resources.TextResources.DR()
                                     : (isIb ? Resources.TextResources.Dn()
                                             : (isSkip ? Resources.TextResources.Dm()
                                                       : (isSelection ? Resources.TextResources.DM()
                                                                      : Resources.TextResources.Dq())));
                    // Reward-to-risk uses absolute distances, so it is positive for both sides.
                    // With entry 100, stop 98 and second target 105: risk 2, reward 5, ratio 2.5.
                    // A risk under 1e-9 gives 0 instead of infinity.
                    double risk = Math.Abs(record.EntryPrice - record.StopPrice);
                    double reward = Math.Abs(record.Target2 - record.EntryPrice);
                    double ratio = risk > 1e-9 ? reward / risk : 0d; // R:R
                    string text = string.Concat(caption,
                                      Resources.TextResources.cA(),
                                      isLong ? Resources.TextResources.DS() : Resources.TextResources.Dr(),
                                      Resources.TextResources.Ds(),
                                      ratio.ToString(Resources.TextResources.DG()));

                    // Measured with the caller's font, not tagFont, because the caption is drawn
                    // in that font.
                    SizeF textSize = graphics.MeasureString(text, font);
                    double boxX = startX + 10d;
                    // For a long trade with markerY 300 and text height 12: boxY = 300 - 14 - 11 -
                    // 12 - 2 = 261, and the box is 14px tall, so it ends at 275, the triangle's
                    // base. For a short trade the box starts 2px below the base at markerY + 27.
                    double boxY = isLong ? (markerY + offset - 11d - textSize.Height - 2d) : (markerY + offset + 11d + 2d);
                    // 8px of extra width gives the 4px left padding used by DrawString below plus
                    // matching room on the right. The extra 2px of height pairs with the 1px top
                    // offset.
                    var box = new RectangleF((float)boxX, (float)boxY, textSize.Width + 8f, textSize.Height + 2f);
                    using (var boxBrush = new SolidBrush(boxColor))
                        graphics.FillRectangle(boxBrush, box);
                    graphics.DrawString(text, font, textBrush, (float)(boxX + 4d), (float)(boxY + 1d));
                }
            }
        }

        /// <summary>
        /// Draws a small filled label whose left edge is at x and whose vertical centre is at y.
        /// The background brush lives only for this call. The text is inset 3px, so the 6px of
        /// extra width leaves 3px on each side.
        /// </summary>
        private static void DrawPriceTag(Graphics graphics,
                                         Font font,
                                         Brush textBrush,
                                         double x,
                                         double y,
                                         string text,
                                         Color background)
        {
            SizeF size = graphics.MeasureString(text, font);
            float width = size.Width + 6f;
            float height = size.Height + 1f;
            // Centring example: a measured text height of 9 gives a tag 10px tall, so the top is y
            // - 5.
            float top = (float)y - height * 0.5f;

            using (var backgroundBrush = new SolidBrush(background))
            {
                graphics.FillRectangle(backgroundBrush, (float)x, top, width, height);
            }
            graphics.DrawString(text, font, textBrush, (float)x + 3f, top);
        }

        /// <summary>
        /// Converts the price to a chart Y and draws a horizontal line from startX to endX. The
        /// halo goes first so the dashed pen sits on top of it.
        /// </summary>
        private static void DrawLevelLine(Graphics graphics, IChartWindow chartWindow, double startX, double endX, double price, Pen pen, Pen haloPen)
        {
            double y = chartWindow.CoordinatesConverter.GetChartY(price);
            graphics.DrawLine(haloPen, (float)startX, (float)y, (float)endX, (float)y); // contour blanc
            graphics.DrawLine(pen, (float)startX, (float)y, (float)endX, (float)y);
        }

        // Conversion texte -> double en InvariantCulture uniquement.
        private static double ParseDouble(string text)
        {
            double value;
            // NumberStyles.Float accepts a sign, a decimal point, an exponent and surrounding
            // spaces but no thousands separator, so "1e3" gives 1000. A real 0 and a missing value
            // both come back as 0 and cannot be told apart.
            return double.TryParse(text,
                                   NumberStyles.Float,
                                   CultureInfo.InvariantCulture,
                                   out value)
                ? value : 0d; // retombe sur 0 si la valeur est manquante/illisible
        }

        /// <summary>
        /// Reads a time from CSV text. Empty or null text fails at once. Text without an offset is
        /// taken as UTC, and text with an offset is converted to UTC, so the Kind is UTC either
        /// way. A time written with a +02:00 offset is moved back two hours. On failure the value
        /// is DateTime's default.
        /// </summary>
        private static bool TryParseTime(string text, out DateTime value)
        {
            value = default(DateTime);
            if (string.IsNullOrEmpty(text))
                return false;

            return DateTime.TryParse(text,
                                     CultureInfo.InvariantCulture,
                                     DateTimeStyles.AdjustToUniversal
                                     | DateTimeStyles.AssumeUniversal,
                                     out value);
        }

        /// <summary>
        /// Settings file path: the same resource folder under Documents as the trade files, plus a
        /// resource file name. Unlike BuildTradesFilePath it takes no input and never returns null.
        /// </summary>
        public static string GetSettingsFilePath()
        {
            string documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            return Path.Combine(documents, Resources.TextResources.Dk(), Resources.TextResources.DT());
        }

        /// <summary>
        /// Parses the settings JSON into a new OverlaySettings and publishes it under settingsLock.
        /// It is skipped for a null or empty path, a missing or unchanged file, or any failure. It
        /// uses the same change key as LoadTrades: full path ignoring case, UTC write time and
        /// length.
        /// </summary>
        public static void LoadSettings(string path)
        {
            if (string.IsNullOrEmpty(path))
                return;

            FileInfo file;
            try
            {
                file = new FileInfo(path);
                if (!file.Exists)
                    return;
            }
            catch
            {
                return;
            }

            // The lock covers the file read and the parse. CurrentSettings and GetSessionEntries
            // wait for the new object during that time.
            lock (settingsLock)
            {
                // settings is null until the first success, so the first call always reads the
                // file even if the key fields happen to match.
                if (settings != null
                    && string.Equals(settingsPath, file.FullName, StringComparison.OrdinalIgnoreCase)
                    && settingsWriteTime == file.LastWriteTimeUtc
                    && settingsLength == file.Length)
                {
                    return;
                }

                try
                {
                    // The whole file is read into one string before parsing. Strings taken with
                    // GetString are independent .NET strings, so they outlive the JsonDocument
                    // that is disposed below.
                    string json = File.ReadAllText(file.FullName);
                    using (JsonDocument document = JsonDocument.Parse(json))
                    {
                        JsonElement root = document.RootElement;
                        var loaded = new OverlaySettings();
                        // A missing property gets its default. A property of the wrong JSON kind
                        // makes GetString, GetInt32 or GetDouble throw, as does a fractional
                        // number read with GetInt32. Any such error ends up in the catch below and
                        // the whole file is ignored. Fields further down that check ValueKind
                        // first do not throw this way.
                        loaded.Symbol = root.TryGetProperty(Resources.TextResources.Dt(), out JsonElement symbolValue) ? symbolValue.GetString() : Resources.TextResources.DefaultSymbolName();
                        loaded.Period = root.TryGetProperty(Resources.TextResources.DU(), out JsonElement periodValue) ? periodValue.GetString() : Resources.TextResources.DefaultSymbolName();
                        loaded.SignalCount = root.TryGetProperty(Resources.TextResources.Du(), out JsonElement signalValue) ? signalValue.GetInt32() : 0;
                        loaded.SessionCount = root.TryGetProperty(Resources.TextResources.DV(), out JsonElement sessionValue) ? sessionValue.GetInt32() : 0;
                        loaded.TotalScore = root.TryGetProperty(Resources.TextResources.Dv(), out JsonElement scoreValue) ? scoreValue.GetDouble() : 0d;

                        // Six root-level statistic blocks are filled into the TradeStats objects
                        // already created by OverlaySettings. A missing block leaves its object at
                        // zeros.
                        ReadStats(root, Resources.TextResources.DW(), loaded.Entry);
                        ReadStats(root, Resources.TextResources.Dw(), loaded.Exit);
                        ReadStats(root, Resources.TextResources.aJ(), loaded.Stop);
                        ReadStats(root, Resources.TextResources.DX(), loaded.Target);
                        ReadStats(root, Resources.TextResources.Dx(), loaded.Support);
                        ReadStats(root, Resources.TextResources.DY(), loaded.Resistance);

                        // Each optional block is looked up by name. If the property exists but is
                        // not a JSON object, TryGetProperty on it throws
                        // InvalidOperationException, and the whole load is dropped.
                        if (root.TryGetProperty(Resources.TextResources.Dy(), out JsonElement primaryBlock))
                        {
                            // The score counts only when it is a JSON number. A null or string
                            // score becomes 0 instead of throwing.
                            loaded.PrimaryScore = primaryBlock.TryGetProperty(Resources.TextResources.DZ(), out JsonElement value)
                                                  && value.ValueKind == JsonValueKind.Number
                                ? value.GetDouble() : 0d;
                        }

                        if (root.TryGetProperty(Resources.TextResources.Dz(), out JsonElement shortBlock))
                        {
                            loaded.ShortCount = shortBlock.TryGetProperty(Resources.TextResources.aR(), out JsonElement count) ? count.GetInt32() : 0;
                            // A ShortRatio of 0.42 is used when the short block exists but has no
                            // ratio. When the short block is absent altogether the ratio stays 0.
                            loaded.ShortRatio = shortBlock.TryGetProperty(Resources.TextResources.dA(), out JsonElement ratio) ? ratio.GetDouble() : 0.42;
                            loaded.ShortScore = shortBlock.TryGetProperty(Resources.TextResources.DZ(), out JsonElement score)
                                                && score.ValueKind == JsonValueKind.Number
                                ? score.GetDouble() : 0d;
                            // The four stat names used at the root are used again inside the short
                            // block, filling Bid, Ask, Low and High.
                            ReadStats(shortBlock, Resources.TextResources.DW(), loaded.Bid);
                            ReadStats(shortBlock, Resources.TextResources.Dw(), loaded.Ask);
                            ReadStats(shortBlock, Resources.TextResources.aJ(), loaded.Low);
                            ReadStats(shortBlock, Resources.TextResources.DX(), loaded.High);
                        }

                        // The mid, long and extra blocks share one shape: a count, a numeric
                        // score, and three stats read with the first three root stat names.
                        if (root.TryGetProperty(Resources.TextResources.da(), out JsonElement midBlock))
                        {
                            loaded.MidCount = midBlock.TryGetProperty(Resources.TextResources.aR(), out JsonElement count) ? count.GetInt32() : 0;
                            loaded.MidScore = midBlock.TryGetProperty(Resources.TextResources.DZ(), out JsonElement score)
                                              && score.ValueKind == JsonValueKind.Number
                                ? score.GetDouble() : 0d;
                            ReadStats(midBlock, Resources.TextResources.DW(), loaded.Open);
                            ReadStats(midBlock, Resources.TextResources.Dw(), loaded.Close);
                            ReadStats(midBlock, Resources.TextResources.aJ(), loaded.Fill);
                        }

                        if (root.TryGetProperty(Resources.TextResources.dB(), out JsonElement longBlock))
                        {
                            loaded.LongCount = longBlock.TryGetProperty(Resources.TextResources.aR(), out JsonElement count) ? count.GetInt32() : 0;
                            loaded.LongScore = longBlock.TryGetProperty(Resources.TextResources.DZ(), out JsonElement score)
                                               && score.ValueKind == JsonValueKind.Number
                                ? score.GetDouble() : 0d;
                            ReadStats(longBlock, Resources.TextResources.DW(), loaded.Cancel);
                            ReadStats(longBlock, Resources.TextResources.Dw(), loaded.Reference);
                            ReadStats(longBlock, Resources.TextResources.aJ(), loaded.Baseline);
                        }

                        if (root.TryGetProperty(Resources.TextResources.db(), out JsonElement extraBlock))
                        {
                            loaded.ExtraCount = extraBlock.TryGetProperty(Resources.TextResources.aR(), out JsonElement count) ? count.GetInt32() : 0;
                            loaded.ExtraScore = extraBlock.TryGetProperty(Resources.TextResources.DZ(), out JsonElement score)
                                                && score.ValueKind == JsonValueKind.Number
                                ? score.GetDouble() : 0d;
                            ReadStats(extraBlock, Resources.TextResources.DW(), loaded.Margin);
                            ReadStats(extraBlock, Resources.TextResources.Dw(), loaded.Exposure);
                            ReadStats(extraBlock, Resources.TextResources.aJ(), loaded.Extra);
                        }

                        // Each of the five counter buckets is optional. A missing one keeps a
                        // CounterBlock of all zeros, and AddCounterRows skips a bucket whose Total
                        // is 0.
                        if (root.TryGetProperty(Resources.TextResources.dC(), out JsonElement firstBucket))
                            ReadCounters(firstBucket, loaded.FirstBucket);
                        if (root.TryGetProperty(Resources.TextResources.dc(), out JsonElement secondBucket))
                            ReadCounters(secondBucket, loaded.SecondBucket);
                        if (root.TryGetProperty(Resources.TextResources.dD(), out JsonElement thirdBucket))
                            ReadCounters(thirdBucket, loaded.ThirdBucket);
                        if (root.TryGetProperty(Resources.TextResources.dd(), out JsonElement fourthBucket))
                            ReadCounters(fourthBucket, loaded.FourthBucket);
                        if (root.TryGetProperty(Resources.TextResources.dE(), out JsonElement fifthBucket))
                            ReadCounters(fifthBucket, loaded.FifthBucket);

                        // Trade summary block. Its counts feed the fallback rows in
                        // DrawOverlayPanel and the entry and exit figures in DrawDecisionPanel.
                        if (root.TryGetProperty(Resources.TextResources.de(), out JsonElement tradeBlock))
                        {
                            loaded.OpenCount = tradeBlock.TryGetProperty(Resources.TextResources.dF(), out JsonElement openCount) ? openCount.GetInt32() : 0;
                            loaded.CloseCount = tradeBlock.TryGetProperty(Resources.TextResources.df(), out JsonElement closeCount) ? closeCount.GetInt32() : 0;
                            loaded.Side = tradeBlock.TryGetProperty(Resources.TextResources.dG(), out JsonElement side)
                                          && side.ValueKind == JsonValueKind.String
                                ? side.GetString() : null;
                            loaded.EntryCount = tradeBlock.TryGetProperty(Resources.TextResources.dg(), out JsonElement entryCount) ? entryCount.GetInt32() : 0;
                            loaded.ExitCount = tradeBlock.TryGetProperty(Resources.TextResources.dH(), out JsonElement exitCount) ? exitCount.GetInt32() : 0;
                            loaded.HoldMinutes = tradeBlock.TryGetProperty(Resources.TextResources.dh(), out JsonElement hold) ? hold.GetDouble() : 0d;
                            // HasPnl needs a positive EntryCount and a numeric pnl. With
                            // EntryCount 0 the pnl is ignored even when present.
                            loaded.HasPnl = loaded.EntryCount > 0
                                            && tradeBlock.TryGetProperty(Resources.TextResources.dI(), out JsonElement pnl)
                                            && pnl.ValueKind == JsonValueKind.Number;
                            if (loaded.HasPnl)
                            {
                                // The second lookup by the same name cannot fail here, because the
                                // HasPnl test has just proven the property is present and numeric.
                                loaded.Pnl = tradeBlock.GetProperty(Resources.TextResources.dI()).GetDouble();
                                // StopLoss and TakeProfit are read only alongside a valid pnl.
                                // Otherwise they stay 0.
                                loaded.StopLoss = tradeBlock.TryGetProperty(Resources.TextResources.di(), out JsonElement stopLoss)
                                                  && stopLoss.ValueKind == JsonValueKind.Number
                                    ? stopLoss.GetDouble() : 0d;
                                loaded.TakeProfit = tradeBlock.TryGetProperty(Resources.TextResources.dJ(), out JsonElement takeProfit)
                                                    && takeProfit.ValueKind == JsonValueKind.Number
                                    ? takeProfit.GetDouble() : 0d;
                            }
                            loaded.Strategy = tradeBlock.TryGetProperty(Resources.TextResources.dj(), out JsonElement strategy)
                                              && strategy.ValueKind == JsonValueKind.String
                                ? strategy.GetString() : null;
                            loaded.Market = tradeBlock.TryGetProperty(Resources.TextResources.dK(), out JsonElement market)
                                            && market.ValueKind == JsonValueKind.String
                                ? market.GetString() : null;
                            loaded.Broker = tradeBlock.TryGetProperty(Resources.TextResources.dk(), out JsonElement broker)
                                            && broker.ValueKind == JsonValueKind.String
                                ? broker.GetString() : null;
                            loaded.Quantity = tradeBlock.TryGetProperty(Resources.TextResources.dL(), out JsonElement quantity) ? quantity.GetInt32() : 0;
                            loaded.Risk = tradeBlock.TryGetProperty(Resources.TextResources.dl(), out JsonElement risk) ? risk.GetDouble() : 0d;
                        }

                        // HasDetails becomes true as soon as this block exists, even if it is
                        // empty. That alone switches visual mode to the decision panel.
                        if (root.TryGetProperty(Resources.TextResources.dM(), out JsonElement details))
                        {
                            loaded.HasDetails = true;
                            loaded.Headline = details.TryGetProperty(Resources.TextResources.dm(), out JsonElement headline) ? headline.GetString() : Resources.TextResources.DefaultSymbolName();
                            loaded.BaseLevel = details.TryGetProperty(Resources.TextResources.dN(), out JsonElement baseLevel) ? baseLevel.GetDouble() : 0d;
                            // A Tolerance of 0.03 is used when the details block has no tolerance
                            // value. DrawDecisionPanel also swaps any value of 0 or less for 0.03.
                            loaded.Tolerance = details.TryGetProperty(Resources.TextResources.dn(), out JsonElement tolerance) ? tolerance.GetDouble() : 0.03;
                            loaded.Offset = details.TryGetProperty(Resources.TextResources.dO(), out JsonElement offset) ? offset.GetDouble() : 0d;
                            loaded.Spread = details.TryGetProperty(Resources.TextResources.@do(), out JsonElement spread) ? spread.GetDouble() : 0d;
                            loaded.UpperBand = details.TryGetProperty(Resources.TextResources.dP(), out JsonElement upperBand) ? upperBand.GetDouble() : 0d;
                            loaded.LowerBand = details.TryGetProperty(Resources.TextResources.dp(), out JsonElement lowerBand) ? lowerBand.GetDouble() : 0d;
                            loaded.Range = details.TryGetProperty(Resources.TextResources.dQ(), out JsonElement range) ? range.GetDouble() : 0d;
                            loaded.Mean = details.TryGetProperty(Resources.TextResources.dq(), out JsonElement mean) ? mean.GetDouble() : 0d;
                            loaded.Deviation = details.TryGetProperty(Resources.TextResources.dR(), out JsonElement deviation) ? deviation.GetDouble() : 0d;
                            loaded.Skew = details.TryGetProperty(Resources.TextResources.dr(), out JsonElement skew) ? skew.GetDouble() : 0d;
                            loaded.Kurtosis = details.TryGetProperty(Resources.TextResources.dS(), out JsonElement kurtosis) ? kurtosis.GetDouble() : 0d;
                            loaded.Variance = details.TryGetProperty(Resources.TextResources.ds(), out JsonElement variance) ? variance.GetDouble() : 0d;
                            loaded.Median = details.TryGetProperty(Resources.TextResources.dT(), out JsonElement median) ? median.GetDouble() : 0d;
                            loaded.Momentum = details.TryGetProperty(Resources.TextResources.dt(), out JsonElement momentum) ? momentum.GetDouble() : 0d;
                            loaded.Comment = details.TryGetProperty(Resources.TextResources.dU(), out JsonElement comment) ? comment.GetString() : Resources.TextResources.DefaultSymbolName();
                            loaded.Revision = details.TryGetProperty(Resources.TextResources.du(), out JsonElement revision) ? revision.GetInt32() : 0;
                            loaded.Currency = details.TryGetProperty(Resources.TextResources.dV(), out JsonElement currency)
                                              && currency.ValueKind == JsonValueKind.String
                                ? currency.GetString() : Resources.TextResources.DefaultSymbolName();
                            loaded.Balance = details.TryGetProperty(Resources.TextResources.dv(), out JsonElement balance)
                                             && balance.ValueKind == JsonValueKind.Number
                                ? balance.GetDouble() : 0d;
                            loaded.CreatedAt = details.TryGetProperty(Resources.TextResources.dW(), out JsonElement createdAt)
                                               && createdAt.ValueKind == JsonValueKind.String
                                ? createdAt.GetString() : Resources.TextResources.DefaultSymbolName();

                            // Session fields are read only when the value is a JSON object.
                            // Otherwise HasSession stays false and DrawDecisionPanel adds no alert
                            // rows.
                            if (details.TryGetProperty(Resources.TextResources.dw(), out JsonElement session)
                                && session.ValueKind == JsonValueKind.Object)
                            {
                                loaded.HasSession = true;
                                loaded.AlertCount = session.TryGetProperty(Resources.TextResources.O(), out JsonElement alertCount) ? alertCount.GetInt32() : 0;
                                loaded.AlertLimit = session.TryGetProperty(Resources.TextResources.dX(), out JsonElement alertLimit) ? alertLimit.GetInt32() : 0;
                                loaded.AlertLevel = session.TryGetProperty(Resources.TextResources.DP(), out JsonElement alertLevel) ? alertLevel.GetInt32() : 0;
                                loaded.Label = session.TryGetProperty(Resources.TextResources.dx(), out JsonElement label)
                                               && label.ValueKind == JsonValueKind.String
                                    ? label.GetString() : Resources.TextResources.DefaultSymbolName();
                                loaded.Level = session.TryGetProperty(Resources.TextResources.dY(), out JsonElement level) ? level.GetInt32() : 0;
                                loaded.Threshold = session.TryGetProperty(Resources.TextResources.dy(), out JsonElement threshold) ? threshold.GetDouble() : 0d;
                                loaded.Kind = session.TryGetProperty(Resources.TextResources.dZ(), out JsonElement kind)
                                              && kind.ValueKind == JsonValueKind.String
                                    ? kind.GetString() : Resources.TextResources.DefaultSymbolName();
                            }

                            // Entries is rebuilt from the array. Items that are not objects are
                            // skipped, so the list may be shorter than the JSON array.
                            if (details.TryGetProperty(Resources.TextResources.dz(), out JsonElement entries)
                                && entries.ValueKind == JsonValueKind.Array)
                            {
                                loaded.Entries.Clear();
                                foreach (JsonElement item in entries.EnumerateArray())
                                {
                                    if (item.ValueKind != JsonValueKind.Object)
                                        continue;

                                    var entry = default(SessionEntry);
                                    // Every item field checks its ValueKind first, so a wrongly
                                    // typed value falls back to its default instead of dropping
                                    // the whole file. A fractional number in an int field still
                                    // throws from GetInt32.
                                    entry.Id = item.TryGetProperty(Resources.TextResources.EA(), out JsonElement id) && id.ValueKind == JsonValueKind.Number ? id.GetInt32() : 0;
                                    entry.Weight = item.TryGetProperty(Resources.TextResources.Ea(), out JsonElement weight) && weight.ValueKind == JsonValueKind.Number ? weight.GetDouble() : 0d;
                                    entry.Amount = item.TryGetProperty(Resources.TextResources.EB(), out JsonElement amount) && amount.ValueKind == JsonValueKind.Number ? amount.GetDouble() : 0d;
                                    entry.Currency = item.TryGetProperty(Resources.TextResources.Eb(), out JsonElement entryCurrency) && entryCurrency.ValueKind == JsonValueKind.String ? entryCurrency.GetString() : Resources.TextResources.DefaultSymbolName();
                                    entry.Exchange = item.TryGetProperty(Resources.TextResources.EC(), out JsonElement exchange) && exchange.ValueKind == JsonValueKind.String ? exchange.GetString() : Resources.TextResources.DefaultSymbolName();
                                    entry.Rank = item.TryGetProperty(Resources.TextResources.Ec(), out JsonElement rank) && rank.ValueKind == JsonValueKind.Number ? rank.GetInt32() : 0;
                                    entry.Quantity = item.TryGetProperty(Resources.TextResources.ED(), out JsonElement entryQuantity) && entryQuantity.ValueKind == JsonValueKind.Number ? entryQuantity.GetInt32() : 0;
                                    entry.Unit = item.TryGetProperty(Resources.TextResources.Ed(), out JsonElement unit) && unit.ValueKind == JsonValueKind.String ? unit.GetString() : Resources.TextResources.EE();
                                    entry.Symbol = item.TryGetProperty(Resources.TextResources.Ee(), out JsonElement entrySymbol) && entrySymbol.ValueKind == JsonValueKind.String ? entrySymbol.GetString() : Resources.TextResources.EE();
                                    entry.Note = item.TryGetProperty(Resources.TextResources.EF(), out JsonElement note) && note.ValueKind == JsonValueKind.String ? note.GetString() : Resources.TextResources.Ef();
                                    // Default values when a field is absent or not a number:
                                    // Confidence 0.5 and Limit -1.
                                    entry.Confidence = item.TryGetProperty(Resources.TextResources.EG(), out JsonElement confidence) && confidence.ValueKind == JsonValueKind.Number ? confidence.GetDouble() : 0.5;
                                    entry.Source = item.TryGetProperty(Resources.TextResources.Eg(), out JsonElement source) && source.ValueKind == JsonValueKind.String ? source.GetString() : Resources.TextResources.EH();
                                    entry.Description = item.TryGetProperty(Resources.TextResources.Eh(), out JsonElement description) && description.ValueKind == JsonValueKind.String ? description.GetString() : Resources.TextResources.DefaultSymbolName();
                                    entry.Score = item.TryGetProperty(Resources.TextResources.EI(), out JsonElement entryScore) && entryScore.ValueKind == JsonValueKind.Number ? entryScore.GetDouble() : 0d;
                                    entry.Category = item.TryGetProperty(Resources.TextResources.Ei(), out JsonElement category) && category.ValueKind == JsonValueKind.String ? category.GetString() : Resources.TextResources.DefaultSymbolName();
                                    entry.Priority = item.TryGetProperty(Resources.TextResources.EJ(), out JsonElement priority) && priority.ValueKind == JsonValueKind.Number ? priority.GetInt32() : 0;
                                    entry.Depth = item.TryGetProperty(Resources.TextResources.Ej(), out JsonElement depth) && depth.ValueKind == JsonValueKind.Number ? depth.GetInt32() : 0;
                                    entry.Age = item.TryGetProperty(Resources.TextResources.EK(), out JsonElement age) && age.ValueKind == JsonValueKind.Number ? age.GetInt32() : 0;
                                    entry.Limit = item.TryGetProperty(Resources.TextResources.Ek(), out JsonElement limit) && limit.ValueKind == JsonValueKind.Number ? limit.GetDouble() : -1d;
                                    // Flags are true only for the JSON literal true. The string
                                    // "true", the number 1 or an absent property all give false.
                                    entry.IsActive = item.TryGetProperty(Resources.TextResources.EL(), out JsonElement isActive) && isActive.ValueKind == JsonValueKind.True;

                                    // The flags object is optional. The && chain stops at
                                    // hasFlags, so when it is missing Tag gets the placeholder and
                                    // both booleans are false.
                                    bool hasFlags = item.TryGetProperty(Resources.TextResources.El(), out JsonElement flags) && flags.ValueKind == JsonValueKind.Object;
                                    entry.Tag = hasFlags && flags.TryGetProperty(Resources.TextResources.Ee(), out JsonElement tag) && tag.ValueKind == JsonValueKind.String ? tag.GetString() : Resources.TextResources.DefaultSymbolName();
                                    entry.IsLinked = hasFlags && flags.TryGetProperty(Resources.TextResources.EM(), out JsonElement isLinked) && isLinked.ValueKind == JsonValueKind.True;
                                    entry.IsLocked = hasFlags && flags.TryGetProperty(Resources.TextResources.Em(), out JsonElement isLocked) && isLocked.ValueKind == JsonValueKind.True;

                                    entry.Gain = item.TryGetProperty(Resources.TextResources.EN(), out JsonElement gain) && gain.ValueKind == JsonValueKind.Number ? gain.GetDouble() : 0d;
                                    entry.Loss = item.TryGetProperty(Resources.TextResources.En(), out JsonElement loss) && loss.ValueKind == JsonValueKind.Number ? loss.GetDouble() : 0d;
                                    entry.Exposure = item.TryGetProperty(Resources.TextResources.EO(), out JsonElement exposure) && exposure.ValueKind == JsonValueKind.Number ? exposure.GetDouble() : 0d;
                                    entry.Comment = item.TryGetProperty(Resources.TextResources.Eo(), out JsonElement entryComment) && entryComment.ValueKind == JsonValueKind.String ? entryComment.GetString() : Resources.TextResources.DefaultSymbolName();

                                    // The optional info object is flattened into the entry the
                                    // same way as flags: no object means every info field keeps
                                    // its default.
                                    bool hasInfo = item.TryGetProperty(Resources.TextResources.EP(), out JsonElement info) && info.ValueKind == JsonValueKind.Object;
                                    entry.Owner = hasInfo && info.TryGetProperty(Resources.TextResources.Ep(), out JsonElement owner) && owner.ValueKind == JsonValueKind.String ? owner.GetString() : Resources.TextResources.DefaultSymbolName();
                                    entry.Reason = hasInfo && info.TryGetProperty(Resources.TextResources.EQ(), out JsonElement reason) && reason.ValueKind == JsonValueKind.String ? reason.GetString() : Resources.TextResources.DefaultSymbolName();
                                    entry.IsPinned = hasInfo && info.TryGetProperty(Resources.TextResources.Eq(), out JsonElement isPinned) && isPinned.ValueKind == JsonValueKind.True;
                                    entry.Bid = hasInfo && info.TryGetProperty(Resources.TextResources.ER(), out JsonElement bid) && bid.ValueKind == JsonValueKind.Number ? bid.GetDouble() : 0d;
                                    entry.Ask = hasInfo && info.TryGetProperty(Resources.TextResources.Er(), out JsonElement ask) && ask.ValueKind == JsonValueKind.Number ? ask.GetDouble() : 0d;
                                    entry.Spread = hasInfo && info.TryGetProperty(Resources.TextResources.ES(), out JsonElement entrySpread) && entrySpread.ValueKind == JsonValueKind.Number ? entrySpread.GetDouble() : 0d;
                                    entry.Midpoint = hasInfo && info.TryGetProperty(Resources.TextResources.Es(), out JsonElement midpoint) && midpoint.ValueKind == JsonValueKind.Number ? midpoint.GetDouble() : 0d;
                                    entry.Region = hasInfo && info.TryGetProperty(Resources.TextResources.ET(), out JsonElement region) && region.ValueKind == JsonValueKind.String ? region.GetString() : Resources.TextResources.DefaultSymbolName();
                                    entry.Channel = hasInfo && info.TryGetProperty(Resources.TextResources.Et(), out JsonElement channel) && channel.ValueKind == JsonValueKind.String ? channel.GetString() : Resources.TextResources.DefaultSymbolName();
                                    entry.Label = hasInfo && info.TryGetProperty(Resources.TextResources.EU(), out JsonElement entryLabel) && entryLabel.ValueKind == JsonValueKind.String ? entryLabel.GetString() : Resources.TextResources.DefaultSymbolName();
                                    entry.IsHidden = hasInfo && info.TryGetProperty(Resources.TextResources.Eu(), out JsonElement isHidden) && isHidden.ValueKind == JsonValueKind.True;
                                    entry.IsMuted = hasInfo && info.TryGetProperty(Resources.TextResources.EV(), out JsonElement isMuted) && isMuted.ValueKind == JsonValueKind.True;
                                    entry.Code = hasInfo && info.TryGetProperty(Resources.TextResources.Ev(), out JsonElement code) && code.ValueKind == JsonValueKind.String ? code.GetString() : Resources.TextResources.DefaultSymbolName();

                                    loaded.Entries.Add(entry);
                                }
                            }
                        }

                        // The settings and their change key are published together and only after
                        // the entire document parsed.
                        settings = loaded;
                        settingsPath = file.FullName;
                        settingsWriteTime = file.LastWriteTimeUtc;
                        settingsLength = file.Length;
                    }
                }
                catch
                {
                    return; // fichier illisible : on conserve l'etat precedent
                }
            }
        }

        /// <summary>
        /// Fills an existing TradeStats from the named child of parent. A missing child leaves the
        /// stats untouched, and each field is overwritten only when its property exists. Wrong JSON
        /// kinds throw and are handled by LoadSettings' catch.
        /// </summary>
        private static void ReadStats(JsonElement parent, string name, TradeStats stats)
        {
            if (!parent.TryGetProperty(name, out JsonElement block))
                return;
            if (block.TryGetProperty(Resources.TextResources.EW(), out JsonElement current))
                stats.Current = current.GetDouble();
            if (block.TryGetProperty(Resources.TextResources.Ew(), out JsonElement average))
                stats.Average = average.GetDouble();
            if (block.TryGetProperty(Resources.TextResources.EX(), out JsonElement peak))
                stats.Peak = peak.GetDouble();
            if (block.TryGetProperty(Resources.TextResources.Ex(), out JsonElement caption))
                stats.Caption = caption.GetString();
        }

        /// <summary>
        /// Unlike ReadStats, this assigns every scalar field, using 0 or null when a property is
        /// missing. Several property names are the same resource keys used in the trade block.
        /// </summary>
        private static void ReadCounters(JsonElement block, CounterBlock counters)
        {
            counters.Total = block.TryGetProperty(Resources.TextResources.EY(), out JsonElement total) ? total.GetInt32() : 0;
            counters.Wins = block.TryGetProperty(Resources.TextResources.dg(), out JsonElement wins) ? wins.GetInt32() : 0;
            counters.Losses = block.TryGetProperty(Resources.TextResources.Ey(), out JsonElement losses) ? losses.GetInt32() : 0;
            counters.Breakevens = block.TryGetProperty(Resources.TextResources.dH(), out JsonElement breakevens) ? breakevens.GetInt32() : 0;
            counters.WinRate = block.TryGetProperty(Resources.TextResources.dh(), out JsonElement winRate) ? winRate.GetDouble() : 0d;
            // Details need at least one win and a numeric gain value. Without them AverageGain,
            // Expectancy, Ratio and AverageLoss stay 0 and AddCounterRows shows only its first two
            // rows.
            counters.HasDetails = counters.Wins > 0
                                  && block.TryGetProperty(Resources.TextResources.dI(), out JsonElement gain)
                                  && gain.ValueKind == JsonValueKind.Number;
            if (counters.HasDetails)
            {
                counters.AverageGain = block.GetProperty(Resources.TextResources.dI()).GetDouble();
                counters.Expectancy = block.TryGetProperty(Resources.TextResources.di(), out JsonElement expectancy)
                                      && expectancy.ValueKind == JsonValueKind.Number
                    ? expectancy.GetDouble() : 0d;
                counters.Ratio = block.TryGetProperty(Resources.TextResources.dJ(), out JsonElement ratio)
                                 && ratio.ValueKind == JsonValueKind.Number
                    ? ratio.GetDouble() : 0d;
                counters.AverageLoss = block.TryGetProperty(Resources.TextResources.EZ(), out JsonElement loss)
                                       && loss.ValueKind == JsonValueKind.Number
                    ? loss.GetDouble() : 0d;
            }
            counters.LongLabel = block.TryGetProperty(Resources.TextResources.dj(), out JsonElement longLabel)
                                 && longLabel.ValueKind == JsonValueKind.String
                ? longLabel.GetString() : null;
            counters.ShortLabel = block.TryGetProperty(Resources.TextResources.dK(), out JsonElement shortLabel)
                                  && shortLabel.ValueKind == JsonValueKind.String
                ? shortLabel.GetString() : null;
            counters.TotalLabel = block.TryGetProperty(Resources.TextResources.dk(), out JsonElement totalLabel)
                                  && totalLabel.ValueKind == JsonValueKind.String
                ? totalLabel.GetString() : null;

            // Each axis range is read only when it is an array of exactly two items. A non-numeric
            // item becomes 0. A missing or wrongly sized array leaves that axis's Min and Max at
            // 0.
            if (block.TryGetProperty(Resources.TextResources.Ez(), out JsonElement ranges))
            {
                if (ranges.TryGetProperty(Resources.TextResources.eA(), out JsonElement rangeX)
                    && rangeX.ValueKind == JsonValueKind.Array
                    && rangeX.GetArrayLength() == 2)
                {
                    counters.MinX = rangeX[0].ValueKind == JsonValueKind.Number ? rangeX[0].GetDouble() : 0d;
                    counters.MaxX = rangeX[1].ValueKind == JsonValueKind.Number ? rangeX[1].GetDouble() : 0d;
                }

                if (ranges.TryGetProperty(Resources.TextResources.ea(), out JsonElement rangeY)
                    && rangeY.ValueKind == JsonValueKind.Array
                    && rangeY.GetArrayLength() == 2)
                {
                    counters.MinY = rangeY[0].ValueKind == JsonValueKind.Number ? rangeY[0].GetDouble() : 0d;
                    counters.MaxY = rangeY[1].ValueKind == JsonValueKind.Number ? rangeY[1].GetDouble() : 0d;
                }

                if (ranges.TryGetProperty(Resources.TextResources.eB(), out JsonElement rangeZ)
                    && rangeZ.ValueKind == JsonValueKind.Array
                    && rangeZ.GetArrayLength() == 2)
                {
                    counters.MinZ = rangeZ[0].ValueKind == JsonValueKind.Number ? rangeZ[0].GetDouble() : 0d;
                    counters.MaxZ = rangeZ[1].ValueKind == JsonValueKind.Number ? rangeZ[1].GetDouble() : 0d;
                }
            }
        }

        /// <summary>
        /// Returns the shared object itself, not a copy. This is still consistent for readers,
        /// because LoadSettings never changes an object after publishing it and always swaps in a
        /// new one.
        /// </summary>
        public static OverlaySettings CurrentSettings()
        {
            lock (settingsLock)
            {
                return settings;
            }
        }

        /// <summary>
        /// Returns an array copy of the current entries. The elements are structs, so callers get
        /// independent values. It returns an empty array when nothing is loaded.
        /// </summary>
        public static SessionEntry[] GetSessionEntries()
        {
            lock (settingsLock)
            {
                if (settings == null || settings.Entries == null)
                    return new SessionEntry[0];
                return settings.Entries.ToArray();
            }
        }

        /// <summary>
        /// Equivalent to calling the summary overlay with visual mode off.
        /// </summary>
        public static void DrawOverlay(Graphics graphics, IChartWindow chartWindow, Font font, Font smallFont)
        {
            DrawOverlay(graphics, chartWindow, font, smallFont, false);
        }

        /// <summary>
        /// Uses panel position 0, which DrawDecisionPanel places at the top right, and a background
        /// fill of 60.
        /// </summary>
        public static void DrawOverlay(Graphics graphics,
                                       IChartWindow chartWindow,
                                       Font font,
                                       Font smallFont,
                                       bool todoVisualMode)
        {
            DrawOverlayPanel(graphics, chartWindow, font, smallFont, todoVisualMode, 0, 60);
        }

        /// <summary>
        /// Draws nothing until settings are loaded with a positive SignalCount. In visual mode with
        /// a details block it hands off to DrawDecisionPanel, passing alertPanelX and fillBg
        /// through. Otherwise it builds label, value and colour rows and draws them in a panel
        /// centred 14px below the top. alertPanelX and fillBg affect only the decision panel.
        /// </summary>
        public static void DrawOverlayPanel(Graphics graphics,
                                            IChartWindow chartWindow,
                                            Font font,
                                            Font smallFont,
                                            bool todoVisualMode,
                                            int alertPanelX,
                                            int fillBg)
        {
            if (graphics == null || chartWindow == null)
                return;

            // The palette is a struct passed by ref to the helpers, which read its colours and
            // append to its shared Rows list.
            OverlayPalette palette = default;
            OverlaySettings current = CurrentSettings();
            if (current == null || current.SignalCount <= 0)
                return;

            if (todoVisualMode && current.HasDetails)
            {
                DrawDecisionPanel(graphics, chartWindow, font, smallFont, current, alertPanelX, fillBg);
                return;
            }

            var accent = Color.FromArgb(255, 255, 120, 220);
            palette.NeutralColor = Color.FromArgb(255, 200, 200, 200);
            palette.MutedColor = Color.FromArgb(255, 255, 255, 255);
            palette.PositiveColor = Color.FromArgb(255, 60, 230, 130);
            palette.NegativeColor = Color.FromArgb(255, 255, 80, 90);
            palette.WarningColor = Color.FromArgb(255, 255, 220, 80);

            var rows = new List<(string, string, Color)>
            {
                (Resources.TextResources.eb(), current.SignalCount.ToString(CultureInfo.InvariantCulture), palette.MutedColor)
            };
            // A score of exactly 0 counts as positive. Only negative scores turn red.
            rows.Add((Resources.TextResources.eC(),
                      string.Format(CultureInfo.InvariantCulture, Resources.TextResources.ec(), current.PrimaryScore),
                      current.PrimaryScore >= 0d ? palette.PositiveColor : palette.NegativeColor));
            // ThresholdColor is strict: with threshold 0, an average of exactly 0 shows as
            // negative.
            rows.Add((Resources.TextResources.eD(), FormatStat(current.Entry, Resources.TextResources.ed()), ThresholdColor(current.Entry, 0d, ref palette)));
            // Rows like this one are coloured by Average: 60 or more is positive, 50 up to 60 is
            // warning, below 50 is negative. An average of 55 shows in the warning colour.
            rows.Add((Resources.TextResources.eE(), FormatStat(current.Exit, Resources.TextResources.ad()) + Resources.TextResources.cx(),
                      current.Exit.Average >= 60d ? palette.PositiveColor : (current.Exit.Average >= 50d ? palette.WarningColor : palette.NegativeColor)));
            rows.Add((Resources.TextResources.ee(), FormatStat(current.Stop, Resources.TextResources.Db()), ThresholdColor(current.Stop, 1d, ref palette)));
            rows.Add((Resources.TextResources.eF(), FormatStat(current.Target, Resources.TextResources.Db()), ThresholdColor(current.Target, 0d, ref palette)));
            rows.Add((Resources.TextResources.ef(),
                      string.Concat(current.Support.Current.ToString(Resources.TextResources.eG()),
                                    Resources.TextResources.Dj(),
                                    current.Resistance.Current.ToString(Resources.TextResources.eg()),
                                    Resources.TextResources.aO()),
                      palette.NeutralColor));
            // Rows must be set here, before the conditional sections and AddCounterRows, because
            // they add to palette.Rows.
            palette.Rows = rows;

            // A block's rows need at least 10 of its count. With ShortCount 9 the whole short
            // section is left out, and its name is also left out of the title groups below.
            if (current.ShortCount >= 10)
            {
                palette.Rows.Add((Resources.TextResources.eH(),
                                  string.Concat(Resources.TextResources.eh(), current.ShortRatio.ToString(Resources.TextResources.Db()), Resources.TextResources.eI()),
                                  palette.NeutralColor));
                palette.Rows.Add((Resources.TextResources.ei(), current.ShortCount.ToString(CultureInfo.InvariantCulture), palette.MutedColor));
                palette.Rows.Add((Resources.TextResources.eJ(), string.Format(CultureInfo.InvariantCulture, Resources.TextResources.ec(), current.ShortScore),
                                  current.ShortScore >= 0d ? palette.PositiveColor : palette.NegativeColor));
                palette.Rows.Add((Resources.TextResources.ej(), FormatStat(current.Bid, Resources.TextResources.ed()), ThresholdColor(current.Bid, 0d, ref palette)));
                palette.Rows.Add((Resources.TextResources.eK(), FormatStat(current.Ask, Resources.TextResources.ad()) + Resources.TextResources.cx(),
                                  current.Ask.Average >= 60d ? palette.PositiveColor : (current.Ask.Average >= 50d ? palette.WarningColor : palette.NegativeColor)));
                palette.Rows.Add((Resources.TextResources.ek(), FormatStat(current.Low, Resources.TextResources.Db()), ThresholdColor(current.Low, 1d, ref palette)));
            }

            if (current.MidCount >= 10)
            {
                palette.Rows.Add((Resources.TextResources.eL(), Resources.TextResources.el(), palette.NeutralColor));
                palette.Rows.Add((Resources.TextResources.eM(), current.MidCount.ToString(CultureInfo.InvariantCulture), palette.MutedColor));
                palette.Rows.Add((Resources.TextResources.em(), string.Format(CultureInfo.InvariantCulture, Resources.TextResources.ec(), current.MidScore),
                                  current.MidScore >= 0d ? palette.PositiveColor : palette.NegativeColor));
                palette.Rows.Add((Resources.TextResources.eN(), FormatStat(current.Open, Resources.TextResources.ed()), ThresholdColor(current.Open, 0d, ref palette)));
                palette.Rows.Add((Resources.TextResources.en(), FormatStat(current.Close, Resources.TextResources.ad()) + Resources.TextResources.cx(),
                                  current.Close.Average >= 60d ? palette.PositiveColor : (current.Close.Average >= 50d ? palette.WarningColor : palette.NegativeColor)));
                palette.Rows.Add((Resources.TextResources.eO(), FormatStat(current.Fill, Resources.TextResources.Db()), ThresholdColor(current.Fill, 1d, ref palette)));
            }

            if (current.LongCount >= 10)
            {
                palette.Rows.Add((Resources.TextResources.eo(), Resources.TextResources.eP(), palette.NeutralColor));
                palette.Rows.Add((Resources.TextResources.ep(), current.LongCount.ToString(CultureInfo.InvariantCulture), palette.MutedColor));
                palette.Rows.Add((Resources.TextResources.eQ(), string.Format(CultureInfo.InvariantCulture, Resources.TextResources.ec(), current.LongScore),
                                  current.LongScore >= 0d ? palette.PositiveColor : palette.NegativeColor));
                palette.Rows.Add((Resources.TextResources.eq(), FormatStat(current.Cancel, Resources.TextResources.ed()), ThresholdColor(current.Cancel, 0d, ref palette)));
                palette.Rows.Add((Resources.TextResources.eR(), FormatStat(current.Reference, Resources.TextResources.ad()) + Resources.TextResources.cx(),
                                  current.Reference.Average >= 60d ? palette.PositiveColor : (current.Reference.Average >= 50d ? palette.WarningColor : palette.NegativeColor)));
                palette.Rows.Add((Resources.TextResources.er(), FormatStat(current.Baseline, Resources.TextResources.Db()), ThresholdColor(current.Baseline, 1d, ref palette)));
            }

            if (current.ExtraCount >= 10)
            {
                palette.Rows.Add((Resources.TextResources.eS(), Resources.TextResources.es(), palette.NeutralColor));
                palette.Rows.Add((Resources.TextResources.eT(), current.ExtraCount.ToString(CultureInfo.InvariantCulture), palette.MutedColor));
                palette.Rows.Add((Resources.TextResources.et(), string.Format(CultureInfo.InvariantCulture, Resources.TextResources.ec(), current.ExtraScore),
                                  current.ExtraScore >= 0d ? palette.PositiveColor : palette.NegativeColor));
                palette.Rows.Add((Resources.TextResources.eU(), FormatStat(current.Margin, Resources.TextResources.ed()), ThresholdColor(current.Margin, 0d, ref palette)));
                palette.Rows.Add((Resources.TextResources.eu(), FormatStat(current.Exposure, Resources.TextResources.ad()) + Resources.TextResources.cx(),
                                  current.Exposure.Average >= 60d ? palette.PositiveColor : (current.Exposure.Average >= 50d ? palette.WarningColor : palette.NegativeColor)));
                palette.Rows.Add((Resources.TextResources.eV(), FormatStat(current.Extra, Resources.TextResources.Db()), ThresholdColor(current.Extra, 1d, ref palette)));
            }

            // One set of rows per bucket, labelled with the kind names used in DrawTradeLevels.
            // Buckets with a Total of 0 add nothing.
            AddCounterRows(Resources.TextResources.Dq(), current.FirstBucket, ref palette);
            AddCounterRows(Resources.TextResources.DM(), current.SecondBucket, ref palette);
            AddCounterRows(Resources.TextResources.Dm(), current.ThirdBucket, ref palette);
            AddCounterRows(Resources.TextResources.Dn(), current.FourthBucket, ref palette);
            AddCounterRows(Resources.TextResources.DR(), current.FifthBucket, ref palette);

            // The trade-count fallback rows appear only when all five buckets are empty and
            // CloseCount is positive, so they never appear together with bucket rows.
            if (current.FirstBucket.Total == 0 && current.SecondBucket.Total == 0 && current.ThirdBucket.Total == 0
                && current.FourthBucket.Total == 0 && current.FifthBucket.Total == 0 && current.CloseCount > 0)
            {
                palette.Rows.Add((Resources.TextResources.ev(),
                                  string.Concat(Resources.TextResources.eW(), current.OpenCount.ToString(), Resources.TextResources.ew(), current.CloseCount.ToString()),
                                  palette.MutedColor));
                // Hold time colours: 60 minutes or more is positive, 30 up to 60 is warning, and
                // shorter holds are neutral.
                palette.Rows.Add((Resources.TextResources.eX(),
                                  string.Concat(current.EntryCount.ToString(),
                                                Resources.TextResources.CM(),
                                                current.CloseCount.ToString(),
                                                Resources.TextResources.Df(),
                                                current.HoldMinutes.ToString(Resources.TextResources.cB()),
                                                Resources.TextResources.ex(),
                                                current.ExitCount.ToString()),
                                  current.HoldMinutes >= 60d ? palette.PositiveColor
                                      : (current.HoldMinutes >= 30d ? palette.WarningColor
                                                                    : palette.NeutralColor)));
            }

            // Risk colours: above 10 is negative, above 5 up to 10 is warning, 5 or less is
            // neutral.
            if (current.Quantity > 0)
            {
                palette.Rows.Add((Resources.TextResources.eY(),
                                  string.Concat(current.Quantity.ToString(), Resources.TextResources.ey(), current.Risk.ToString(Resources.TextResources.DG()), Resources.TextResources.eZ()),
                                  current.Risk > 10d ? palette.NegativeColor
                                      : (current.Risk > 5d ? palette.WarningColor
                                                           : palette.NeutralColor)));
            }

            // The title always starts with one base group name. The others are added under the
            // same count of 10 or more used for the sections above.
            var groups = new List<string> { Resources.TextResources.ez() };
            if (current.ShortCount >= 10)
                groups.Add(Resources.TextResources.DM());
            if (current.MidCount >= 10)
                groups.Add(Resources.TextResources.Dm());
            if (current.LongCount >= 10)
                groups.Add(Resources.TextResources.Dn());
            if (current.ExtraCount >= 10)
                groups.Add(Resources.TextResources.DR());
            string title = Resources.TextResources.FA()
                           + string.Join(Resources.TextResources.Fa(), groups)
                           + Resources.TextResources.FB();
            // The subtitle passes the Symbol field through ShortTimestamp, which cuts it to 16
            // characters.
            string subtitle = string.Format(CultureInfo.InvariantCulture,
                Resources.TextResources.Fb(), current.SessionCount, current.TotalScore, ShortTimestamp(current.Symbol));
            // Fixed layout. The 18px row height does not follow the font size, so larger fonts can
            // make lines overlap.
            int paddingX = 12;
            int paddingY = 10;
            int lineHeight = 18;
            int columnGap = 10;
            float labelWidth = 0f;
            float valueWidth = 0f;
            // The widest label and the widest value are measured separately, so all values start
            // in one column just right of the longest label.
            foreach ((string, string, Color) row in palette.Rows)
            {
                SizeF labelSize = graphics.MeasureString(row.Item1, smallFont);
                SizeF valueSize = graphics.MeasureString(row.Item2, font);
                if (labelSize.Width > labelWidth)
                    labelWidth = labelSize.Width;
                if (valueSize.Width > valueWidth)
                    valueWidth = valueSize.Width;
            }
            SizeF titleSize = graphics.MeasureString(title, font);
            SizeF subtitleSize = graphics.MeasureString(subtitle, smallFont);
            float contentWidth = Math.Max(labelWidth + columnGap + valueWidth,
                                          Math.Max(titleSize.Width, subtitleSize.Width));
            // For example, a content width of 200.3 rounds up to 201, plus 24 of padding and 4
            // more, giving 229px.
            int panelWidth = (int)Math.Ceiling(contentWidth) + paddingX * 2 + 4;
            // The two extra lines are the title and subtitle. With 10 rows: 20 + 18 × 12 = 236px.
            int panelHeight = paddingY * 2 + lineHeight * (palette.Rows.Count + 2);
            int chartWidth = chartWindow.ClientRectangle.Width;
            // Centred horizontally but never closer than 8px to the left edge. An 800px chart and
            // a 229px panel give X = 285.
            int panelX = Math.Max(8, (chartWidth - panelWidth) / 2);
            int panelY = 14;

            using (var backgroundBrush = new SolidBrush(Color.FromArgb(220, 20, 10, 30)))
            {
                graphics.FillRectangle(backgroundBrush, panelX, panelY, panelWidth, panelHeight);
            }
            using (var borderPen = new Pen(accent, 1.4f))
            {
                graphics.DrawRectangle(borderPen, panelX, panelY, panelWidth, panelHeight);
            }

            float textX = panelX + paddingX;
            float textY = panelY + paddingY;
            using (var titleBrush = new SolidBrush(accent))
            {
                graphics.DrawString(title, font, titleBrush, textX, textY);
            }
            textY += lineHeight;
            using (var subtitleBrush = new SolidBrush(palette.NeutralColor))
            {
                graphics.DrawString(subtitle, smallFont, subtitleBrush, textX, textY);
            }
            textY += lineHeight;
            // The value column begins one column gap after the widest measured label.
            float valueX = textX + labelWidth + columnGap;
            foreach ((string, string, Color) row in palette.Rows)
            {
                using (var labelBrush = new SolidBrush(palette.NeutralColor))
                {
                    graphics.DrawString(row.Item1, smallFont, labelBrush, textX, textY);
                }
                using (var valueBrush = new SolidBrush(row.Item3))
                {
                    graphics.DrawString(row.Item2, font, valueBrush, valueX, textY);
                }
                textY += lineHeight;
            }
        }

        // Extrait les 16 premiers caracteres d'un horodatage.
        private static string ShortTimestamp(string value)
        {
            // A null or empty value gives a resource placeholder. Text shorter than 16 characters
            // is returned unchanged, with any 'T' left in place. Longer text is cut to 16
            // characters and each 'T' in it becomes a space.
            if (string.IsNullOrEmpty(value))
                return Resources.TextResources.bk();
            return value.Length >= 16 ? value.Substring(0, 16).Replace('T', ' ') : value;
        }

        /// <summary>
        /// Draws the 540px decision panel used in visual mode. It builds status, level, profit,
        /// statistics, drift, band, note and alert rows from the settings, then draws them at one
        /// of five anchor positions. Two placeholder rows are replaced at draw time by per-bucket
        /// count breakdowns.
        /// </summary>
        private static void DrawDecisionPanel(Graphics graphics,
                                              IChartWindow chartWindow,
                                              Font font,
                                              Font smallFont,
                                              OverlaySettings current,
                                              int alertPanelX = 0,
                                              int fillBg = 60)
        {
            var headerColor = Color.FromArgb(255, 255, 120, 220);
            var labelColor = Color.FromArgb(255, 200, 200, 200);
            var greenColor = Color.FromArgb(255, 100, 255, 100);
            var amberColor = Color.FromArgb(255, 230, 200, 100);
            var blueColor = Color.FromArgb(255, 100, 220, 255);
            var goodColor = Color.FromArgb(255, 100, 255, 100);
            var warnColor = Color.FromArgb(255, 255, 160, 80);
            var badColor = Color.FromArgb(255, 255, 80, 80);
            var neutralColor = Color.FromArgb(255, 220, 220, 220);

            // Fond du panneau : 0 = opaque ... 90 = presque transparent.
            int fill = Math.Max(0, Math.Min(90, fillBg));
            // With fill 60: background alpha 220 × 40 / 100 = 88 and border alpha 255 × 0.4 = 102.
            // At the maximum fill of 90 the raw values 22 and 25 are raised to the floors of 30
            // and 80, so the panel never disappears completely.
            int backgroundAlpha = (int)(220 * (100 - fill) / 100.0);
            int borderAlpha = (int)(255 * (100 - fill) / 100.0);
            if (backgroundAlpha < 30) backgroundAlpha = 30;
            if (borderAlpha < 80) borderAlpha = 80;
            var backgroundColor = Color.FromArgb(backgroundAlpha, 8, 8, 14);
            var borderColor = Color.FromArgb(borderAlpha, 220, 80, 200);

            // A null or empty headline shows the resource placeholder instead.
            string headline = string.IsNullOrEmpty(current.Headline) ? Resources.TextResources.bk() : current.Headline;
            string stamp;
            try
            {
                // The stamp comes from a resource call. If that call throws, the placeholder is
                // used and the title is still built.
                stamp = Resources.TextResources.FC();
            }
            catch
            {
                stamp = Resources.TextResources.bk();
            }
            string title = string.Concat(Resources.TextResources.Fc(), stamp, Resources.TextResources.FD(), headline, Resources.TextResources.Fd());

            var rows = new List<(string, string, Color)>();
            // A BaseLevel of 0 or less is replaced by a fixed 9.38, so the derived levels and
            // ratios below always have a positive base.
            double baseLevel = current.BaseLevel > 0d ? current.BaseLevel : 9.38;
            double spreadLevel = baseLevel + current.Spread;
            double offsetLevel = baseLevel + current.Offset;
            double upperLevel = baseLevel + current.UpperBand;
            // The divisor is at least 0.01. With base 9.38 and spread 0.5, the ratio is about
            // 0.0533.
            double spreadRatio = current.Spread / Math.Max(0.01, baseLevel);
            // Live status depends only on Currency matching a resource string, ignoring case. Live
            // rows add the balance and the age since creation.
            bool isLive = string.Equals(current.Currency, Resources.TextResources.FE(), StringComparison.OrdinalIgnoreCase);

            string statusLabel;
            string statusValue;
            Color statusColor;
            if (isLive)
            {
                // A balance of exactly 0 shows the placeholder rather than a zero amount.
                string balanceText = current.Balance == 0d
                    ? Resources.TextResources.DefaultSymbolName()
                    : string.Concat(Resources.TextResources.Fe(), current.Balance.ToString(Resources.TextResources.ed()), Resources.TextResources.eI());
                string ageText = Resources.TextResources.DefaultSymbolName();
                try
                {
                    if (!string.IsNullOrEmpty(current.CreatedAt))
                    {
                        // Parsed with the current culture. RoundtripKind keeps a written offset or
                        // Z. A value without either is treated as local time by ToUniversalTime. A
                        // creation time 90 minutes ago shows 90. A future time gives a negative
                        // age. A parse failure shows the resource error text instead.
                        DateTime created = DateTime.Parse(current.CreatedAt, null, DateTimeStyles.RoundtripKind);
                        double minutes = (DateTime.UtcNow - created.ToUniversalTime()).TotalMinutes;
                        ageText = string.Concat(
                            Resources.TextResources.FF(),
                            minutes.ToString(Resources.TextResources.cB()),
                            Resources.TextResources.Ff());
                    }
                }
                catch
                {
                    ageText = Resources.TextResources.FG();
                }
                statusLabel = Resources.TextResources.Fg();
                statusValue = string.Concat(Resources.TextResources.FH(),
                                            baseLevel.ToString(Resources.TextResources.bQ()),
                                            balanceText,
                                            ageText);
                statusColor = Color.FromArgb(255, 100, 255, 100);
            }
            else
            {
                statusLabel = Resources.TextResources.Fh();
                statusValue = string.Concat(Resources.TextResources.FH(), baseLevel.ToString(Resources.TextResources.bQ()), Resources.TextResources.FI());
                statusColor = neutralColor;
            }

            // The order of rows here is the order in which they are drawn from top to bottom.
            rows.Add((statusLabel, statusValue, statusColor));
            rows.Add((Resources.TextResources.Fi(),
                      string.Concat(Resources.TextResources.FH(),
                                    spreadLevel.ToString(Resources.TextResources.cB()),
                                    Resources.TextResources.FJ(),
                                    spreadRatio.ToString(Resources.TextResources.cB()),
                                    Resources.TextResources.Fj()),
                      greenColor));
            rows.Add((Resources.TextResources.FK(), Resources.TextResources.FH() + offsetLevel.ToString(Resources.TextResources.cB()), amberColor));
            rows.Add((Resources.TextResources.Fk(), Resources.TextResources.FH() + upperLevel.ToString(Resources.TextResources.cB()), blueColor));
            // These two rows carry only placeholder values. The draw loop recognises their labels
            // and draws the five-bucket breakdown in their place.
            rows.Add((Resources.TextResources.FL(), Resources.TextResources.DefaultSymbolName(), neutralColor));
            rows.Add((Resources.TextResources.Fl(), Resources.TextResources.DefaultSymbolName(), neutralColor));

            // The total is the per-entry pnl times the entry count. With Pnl 2.5 and 4 entries the
            // total is 10, which shows good against a Variance of 8. The Variance test runs first,
            // so a negative total still shows good when Variance is lower still.
            if (current.EntryCount > 0 && current.HasPnl)
            {
                double total = current.Pnl * current.EntryCount;
                Color totalColor = neutralColor;
                if (total >= current.Variance)
                    totalColor = goodColor;
                else if (total < 0d)
                    totalColor = badColor;
                string totalText = string.Concat(
                    total.ToString(Resources.TextResources.FM()),
                    Resources.TextResources.Fm(),
                    current.Variance.ToString(Resources.TextResources.FM()),
                    Resources.TextResources.aT(),
                    current.Median.ToString(Resources.TextResources.FM()),
                    Resources.TextResources.FN());
                rows.Add((Resources.TextResources.Fn(), totalText, totalColor));
            }
            else
            {
                rows.Add((Resources.TextResources.Fn(), Resources.TextResources.FO(), labelColor));
            }

            string statsText = string.Concat(current.Mean.ToString(Resources.TextResources.bQ()),
                                             Resources.TextResources.Fo(),
                                             current.Deviation.ToString(Resources.TextResources.bQ()),
                                             Resources.TextResources.aT(),
                                             current.Skew.ToString(Resources.TextResources.bQ()),
                                             Resources.TextResources.CO());
            // Deviation colours: above 1 is good, above 0.7 up to 1 is warning, and 0.7 or less,
            // including the default 0, is bad.
            Color statsColor = current.Deviation > 1d ? goodColor : (current.Deviation > 0.7 ? warnColor : badColor);
            rows.Add((Resources.TextResources.FP(), statsText, statsColor));

            // A positive Momentum takes priority. Only when it is 0 or less does the exit
            // statistics row appear, and only if some exit stat is non-zero.
            if (current.Momentum > 0d)
            {
                double momentum = current.Momentum;
                Color momentumColor = momentum >= 60 ? goodColor : (momentum >= 50 ? warnColor : badColor);
                rows.Add((Resources.TextResources.Fp(),
                          string.Concat(momentum.ToString(Resources.TextResources.DG()), Resources.TextResources.FQ()),
                          momentumColor));
            }
            else if (current.Exit != null && current.Exit.HasValues)
            {
                double exitCurrent = current.Exit.Current;
                double exitAverage = current.Exit.Average;
                double exitPeak = current.Exit.Peak;
                // A current value of 1.5 or less is read as a fraction, and all three values are
                // scaled to percent. 0.62 becomes 62 and shows good. Zero and negative currents
                // are scaled as well.
                if (exitCurrent <= 1.5)
                {
                    exitCurrent *= 100;
                    exitAverage *= 100;
                    exitPeak *= 100;
                }

                Color exitColor = exitCurrent >= 60 ? goodColor : (exitCurrent >= 50 ? warnColor : badColor);
                rows.Add((Resources.TextResources.Fq(),
                          string.Concat(exitCurrent.ToString(Resources.TextResources.DG()),
                                        Resources.TextResources.FR(),
                                        exitAverage.ToString(Resources.TextResources.DG()),
                                        Resources.TextResources.Fr(),
                                        exitPeak.ToString(Resources.TextResources.DG()),
                                        Resources.TextResources.FS()),
                          exitColor));
            }

            // Target colours: average above 1 is good, above 0.5 up to 1 is warning, otherwise
            // bad. The row is shown only if some target stat is non-zero.
            if (current.Target != null && current.Target.HasValues)
            {
                Color targetColor = current.Target.Average > 1 ? goodColor : (current.Target.Average > 0.5 ? warnColor : badColor);
                rows.Add((Resources.TextResources.Fs(),
                          string.Concat(current.Target.Current.ToString(Resources.TextResources.bQ()),
                                        Resources.TextResources.Fo(),
                                        current.Target.Average.ToString(Resources.TextResources.bQ()),
                                        Resources.TextResources.aT(),
                                        current.Target.Peak.ToString(Resources.TextResources.bQ()),
                                        Resources.TextResources.CO()),
                          targetColor));
            }

            if (current.Resistance != null && current.Resistance.HasValues)
            {
                double resistance = current.Resistance.Current;
                // Resistance colours: -100 or higher is good, -200 up to -100 is warning, below
                // -200 is bad.
                Color resistanceColor = resistance >= -100d ? goodColor : (resistance >= -200d ? warnColor : badColor);
                rows.Add((Resources.TextResources.FT(),
                          string.Concat(resistance.ToString(Resources.TextResources.eg()),
                                        Resources.TextResources.Ft(),
                                        current.Resistance.Average.ToString(Resources.TextResources.eg()),
                                        Resources.TextResources.aT(),
                                        current.Resistance.Peak.ToString(Resources.TextResources.eg()),
                                        Resources.TextResources.CO()),
                          resistanceColor));
            }

            const double driftMinutes = 60;
            const double driftFactor = 0.1;
            double tolerance = current.Tolerance > 0 ? current.Tolerance : 0.03;
            // Drift is 60 × 0.1 × tolerance, so 6 × tolerance. With the default 0.03 the drift is
            // 0.18, and against base 9.38 that is about 1.92%, which is under 2 and shows good.
            double drift = driftMinutes * driftFactor * tolerance;
            double driftPercent = baseLevel > 0 ? (drift / baseLevel) * 100 : 0;
            Color driftColor = driftPercent < 2 ? goodColor : (driftPercent < 5 ? warnColor : badColor);
            rows.Add((Resources.TextResources.FU(),
                      string.Concat(driftMinutes.ToString(Resources.TextResources.cB()),
                                    Resources.TextResources.Fu(),
                                    drift.ToString(Resources.TextResources.bQ()),
                                    Resources.TextResources.Df(),
                                    driftPercent.ToString(Resources.TextResources.DG()),
                                    Resources.TextResources.FV()),
                      driftColor));

            string bandText = string.Concat(Resources.TextResources.Fv(),
                                            current.LowerBand.ToString(Resources.TextResources.DG()),
                                            Resources.TextResources.FW(),
                                            current.Range.ToString(Resources.TextResources.DG()),
                                            Resources.TextResources.cx());
            // Good needs both values below 1, warning needs both below 5, and anything else is
            // bad.
            Color bandColor = (current.LowerBand < 1 && current.Range < 1) ? goodColor : (current.LowerBand < 5 && current.Range < 5 ? warnColor : badColor);
            rows.Add((Resources.TextResources.Fw(), bandText, bandColor));

            string noteText;
            // The revision-based note appears only when Comment is null or empty. Any other text
            // is shown as it is.
            if (!string.IsNullOrEmpty(current.Comment))
                noteText = current.Comment;
            else
                noteText = current.Revision.ToString() + Resources.TextResources.FX();
            rows.Add((Resources.TextResources.Fx(), noteText, neutralColor));

            // Alert rows appear only when a session object was loaded with a positive AlertCount.
            if (current.HasSession && current.AlertCount > 0)
            {
                Color alertColor = current.AlertCount >= 1 ? goodColor : neutralColor;
                string alertText = string.Concat(current.AlertCount.ToString(),
                                                 Resources.TextResources.FY(),
                                                 current.AlertLimit.ToString(),
                                                 Resources.TextResources.Fy(),
                                                 current.AlertLevel.ToString(),
                                                 Resources.TextResources.FZ());
                rows.Add((Resources.TextResources.Fz(), alertText, alertColor));

                string levelText;
                Color levelColor = neutralColor;
                // Kind is compared here with ==, which is ordinal and case-sensitive, unlike the
                // kind tests in DrawTradeLevels.
                if (current.Kind == Resources.TextResources.fA())
                {
                    levelText = string.Concat(Resources.TextResources.fa(), current.Level.ToString(), Resources.TextResources.fB());
                    levelColor = goodColor;
                }
                else if (current.Threshold > 0d)
                {
                    string suffix = current.Kind == Resources.TextResources.fb()
                        ? Resources.TextResources.fd()
                        : (current.Kind == Resources.TextResources.fC() ? Resources.TextResources.fD() : Resources.TextResources.fc());
                    levelText = string.Concat(current.Label,
                                              Resources.TextResources.fE(),
                                              current.Level.ToString(),
                                              Resources.TextResources.fe(),
                                              current.Threshold.ToString(Resources.TextResources.cB()),
                                              Resources.TextResources.fF(),
                                              suffix);
                    // Level colours: 2 or more is good, 1 is warning, lower levels are neutral.
                    levelColor = current.Level >= 2 ? goodColor : (current.Level >= 1 ? warnColor : neutralColor);
                }
                else
                {
                    levelText = string.Concat(current.Label, Resources.TextResources.fE(), current.Level.ToString());
                }
                rows.Add((Resources.TextResources.ff(), levelText, levelColor));
            }

            int chartWidth = chartWindow.ClientRectangle.Width;
            int chartHeight = chartWindow.ClientRectangle.Height;
            int panelWidth = 540;
            int margin = 10;
            int topMargin = 6;
            // The header and row heights scale with the font line heights. A small font 12px tall
            // gives rows (int)17.4 = 17px high.
            int headerHeight = (int)(font.GetHeight(graphics) * 1.4);
            int rowHeight = (int)(smallFont.GetHeight(graphics) * 1.45);
            // The panel height covers the header, every row, top and bottom margins of 6 each, and
            // 6px of slack.
            int panelHeight = headerHeight + (rows.Count * rowHeight) + (topMargin * 2) + 6;

            int panelX, panelY;
            // Anchors: 1 is top left, 2 is top centre, 3 is bottom right, 4 is bottom left, and
            // any other value is top right. The right and centre anchors keep at least a 10px
            // margin on the left. The bottom anchors put the bottom edge 6px above the chart
            // bottom: on a 600px chart a 300px panel starts at Y 294.
            switch (alertPanelX)
            {
                case 1: panelX = margin; panelY = topMargin; break;
                case 2: panelX = Math.Max(margin, (chartWidth - panelWidth) / 2); panelY = topMargin; break;
                case 3: panelX = Math.Max(margin, chartWidth - panelWidth - margin); panelY = chartHeight - panelHeight - topMargin; break;
                case 4: panelX = margin; panelY = chartHeight - panelHeight - topMargin; break;
                default: panelX = Math.Max(margin, chartWidth - panelWidth - margin); panelY = topMargin; break;
            }

            using (var backgroundBrush = new SolidBrush(backgroundColor))
            {
                graphics.FillRectangle(backgroundBrush, panelX, panelY, panelWidth, panelHeight);
            }
            using (var borderPen = new Pen(borderColor, 1.5f))
            {
                graphics.DrawRectangle(borderPen, panelX, panelY, panelWidth, panelHeight);
            }

            using (var headerBrush = new SolidBrush(headerColor))
            {
                graphics.DrawString(title, font, headerBrush, panelX + margin, panelY + topMargin);
            }

            // These match the bucket order. The second to fifth colours use the same RGB values as
            // the selection, skip, IB and IB-selection markers in DrawTradeLevels.
            var firstColor = Color.FromArgb(255, 255, 120, 220);
            var secondColor = Color.FromArgb(255, 80, 220, 240);
            var thirdColor = Color.FromArgb(255, 255, 200, 50);
            var fourthColor = Color.FromArgb(255, 150, 255, 80);
            var fifthColor = Color.FromArgb(255, 255, 130, 50);
            var emptyColor = Color.FromArgb(255, 110, 110, 110);

            int rowY = panelY + topMargin + headerHeight;
            int labelX = panelX + margin;
            // Values start at a fixed 90px from the panel's left edge, whatever the label widths.
            int valueX = panelX + 90;

            foreach ((string, string, Color) item in rows)
            {
                string lineLabel = item.Item1;
                string lineValue = item.Item2;
                Color lineColor = item.Item3;

                // Placeholder rows are detected by comparing their label to the two resource
                // labels used when the rows were added.
                if (lineLabel == Resources.TextResources.FL() || lineLabel == Resources.TextResources.Fl())
                {
                    // The FL row's label shows ExitCount and each bucket's Losses. The Fl row
                    // shows EntryCount and each bucket's Total.
                    bool isEntries = lineLabel == Resources.TextResources.FL();
                    int entryCount = current.EntryCount;
                    int exitCount = current.ExitCount;
                    string label = isEntries
                        ? string.Concat(Resources.TextResources.fH(), exitCount.ToString(), Resources.TextResources.fg())
                        : string.Concat(Resources.TextResources.fG(), entryCount.ToString(), Resources.TextResources.fg());
                    using (var labelBrush = new SolidBrush(labelColor))
                    {
                        graphics.DrawString(label, smallFont, labelBrush, labelX, rowY);
                    }

                    int first = isEntries ? current.FirstBucket.Losses : current.FirstBucket.Total;
                    int second = isEntries ? current.SecondBucket.Losses : current.SecondBucket.Total;
                    int third = isEntries ? current.ThirdBucket.Losses : current.ThirdBucket.Total;
                    int fourth = isEntries ? current.FourthBucket.Losses : current.FourthBucket.Total;
                    int fifth = isEntries ? current.FifthBucket.Losses : current.FifthBucket.Total;
                    var parts = new[]
                    {
                        (Resources.TextResources.fh() + first.ToString(), first > 0 ? firstColor : emptyColor),
                        (Resources.TextResources.fI() + second.ToString(), second > 0 ? secondColor : emptyColor),
                        (Resources.TextResources.fi() + third.ToString(), third > 0 ? thirdColor : emptyColor),
                        (Resources.TextResources.fJ() + fourth.ToString(), fourth > 0 ? fourthColor : emptyColor),
                        (Resources.TextResources.fj() + fifth.ToString(), fifth > 0 ? fifthColor : emptyColor),
                    };
                    // Parts are laid out left to right. Each step advances by the measured width
                    // of the part plus a resource separator, truncated to whole pixels. A zero
                    // count is drawn in grey.
                    int partX = valueX;
                    foreach (var part in parts)
                    {
                        using (var itemBrush = new SolidBrush(part.Item2))
                        {
                            graphics.DrawString(part.Item1, font, itemBrush, partX, rowY);
                        }

                        SizeF partSize = graphics.MeasureString(part.Item1 + Resources.TextResources.fK(), font);
                        partX += (int)partSize.Width;
                    }
                }
                else
                {
                    using (var labelBrush = new SolidBrush(labelColor))
                    {
                        graphics.DrawString(lineLabel, smallFont, labelBrush, labelX, rowY);
                    }

                    using (var valueBrush = new SolidBrush(lineColor))
                    {
                        graphics.DrawString(lineValue, font, valueBrush, valueX, rowY);
                    }
                }

                // Every row advances by the same height, whether it is a plain row or a breakdown
                // row.
                rowY += rowHeight;
            }
        }

        /// <summary>
        /// An average above the threshold gives the positive colour. Null stats or an average at or
        /// below the threshold give the negative colour. The palette is passed by ref only for
        /// reading its colours.
        /// </summary>
        private static Color ThresholdColor(TradeStats stats, double threshold, ref OverlayPalette palette)
        {
            return (stats != null && stats.Average > threshold) ? palette.PositiveColor : palette.NegativeColor;
        }

        /// <summary>
        /// The format text is spliced between resource fragments, and the result is used as a
        /// composite format for Current, Average and Peak as arguments 0, 1 and 2, always with the
        /// invariant culture. The default format is 0.00.
        /// </summary>
        internal static string FormatStat(TradeStats stats, string format = "0.00") =>
            string.Format(
                CultureInfo.InvariantCulture,
                Resources.TextResources.fk() + format + Resources.TextResources.fL() + format + Resources.TextResources.fl() + format + Resources.TextResources.fM(),
                stats.Current,
                stats.Average,
                stats.Peak
            );

        /// <summary>
        /// An ordinal match against three resource tags selects the positive, negative or warning
        /// colour. A null or unknown tag gives neutral.
        /// </summary>
        private static Color LabelColor(string tag, ref OverlayPalette palette)
        {
            if (tag == Resources.TextResources.fm()) return palette.PositiveColor;
            if (tag == Resources.TextResources.fN()) return palette.NegativeColor;
            if (tag == Resources.TextResources.fn()) return palette.WarningColor;
            return palette.NeutralColor;
        }

        /// <summary>
        /// Adds nothing when the block is null or its Total is 0. Otherwise it always adds two
        /// rows, adds three more when HasDetails is set, and adds a sixth only when Ratio is
        /// positive.
        /// </summary>
        private static void AddCounterRows(string name, CounterBlock counters, ref OverlayPalette palette)
        {
            if (counters == null || counters.Total == 0)
                return;

            // This row pairs the bucket's Losses with its Total, using the same layout as the
            // fallback open and close row in DrawOverlayPanel.
            palette.Rows.Add((Resources.TextResources.fO() + name + Resources.TextResources.fo(),
                              string.Concat(Resources.TextResources.eW(), counters.Losses.ToString(), Resources.TextResources.ew(), counters.Total.ToString()),
                              palette.MutedColor));

            // Win-rate colours: 60 or more is positive, 30 up to 60 is warning, below 30 is
            // neutral.
            palette.Rows.Add((Resources.TextResources.fO() + name + Resources.TextResources.fP(),
                              string.Concat(counters.Wins.ToString(),
                                            Resources.TextResources.CM(),
                                            counters.Total.ToString(),
                                            Resources.TextResources.Df(),
                                            counters.WinRate.ToString(Resources.TextResources.cB()),
                                            Resources.TextResources.ex(),
                                            counters.Breakevens.ToString()),
                              counters.WinRate >= 60d ? palette.PositiveColor
                                  : (counters.WinRate >= 30d ? palette.WarningColor : palette.NeutralColor)));

            if (counters.HasDetails)
            {
                // An average loss of 0 or more shows positive. Only a negative value turns red.
                palette.Rows.Add((Resources.TextResources.fO() + name + Resources.TextResources.fp(),
                                  string.Format(CultureInfo.InvariantCulture, Resources.TextResources.fQ(), counters.AverageLoss),
                                  counters.AverageLoss >= 0d ? palette.PositiveColor : palette.NegativeColor));

                palette.Rows.Add((Resources.TextResources.fO() + name + Resources.TextResources.fq(),
                                  string.Format(CultureInfo.InvariantCulture, Resources.TextResources.fR(), counters.AverageGain, counters.MinX, counters.MaxX),
                                  LabelColor(counters.LongLabel, ref palette)));
                palette.Rows.Add((Resources.TextResources.fO() + name + Resources.TextResources.fr(),
                                  string.Format(CultureInfo.InvariantCulture, Resources.TextResources.fS(), counters.Expectancy, counters.MinZ, counters.MaxZ),
                                  LabelColor(counters.TotalLabel, ref palette)));

                if (counters.Ratio > 0d)
                {
                    // The ratio is capped for display, so 1500 shows as 999. MinY and MaxY come
                    // from the range array read by ReadCounters.
                    palette.Rows.Add((Resources.TextResources.fO() + name + Resources.TextResources.fs(),
                                      string.Format(CultureInfo.InvariantCulture, Resources.TextResources.fT(), counters.Ratio >= 999d ? 999d : counters.Ratio, counters.MinY, counters.MaxY),
                                      LabelColor(counters.ShortLabel, ref palette)));
                }
            }
        }

        /// <summary>
        /// A reference type, so ReadStats can fill the instance that OverlaySettings already owns
        /// instead of returning a new one.
        /// </summary>
        public class TradeStats
        {
            public double Current;
            public double Average;
            public double Peak;
            public string Caption;

            /// <summary>
            /// True when any of the three values is non-zero. NaN also counts, because NaN != 0 is
            /// true. Caption is not part of the test.
            /// </summary>
            public bool HasValues => Current != 0d || Average != 0d || Peak != 0d;
        }

        /// <summary>
        /// A plain bag of fields written only by LoadSettings while it builds a new instance.
        /// Published instances are never written again by this class.
        /// </summary>
        public class OverlaySettings
        {
            public string Symbol;
            public string Period;
            public int SignalCount;
            public int SessionCount;
            public double TotalScore;

            public int ShortCount;
            public double ShortRatio;
            public int MidCount;
            public double MidScore;
            public int LongCount;
            public double LongScore;
            public int ExtraCount;
            public double ExtraScore;
            public double PrimaryScore;
            public double ShortScore;

            public int OpenCount;
            public int CloseCount;
            public string Side;
            public int EntryCount;
            public int ExitCount;
            public double HoldMinutes;
            public bool HasPnl;
            public double Pnl;
            public double StopLoss;
            public double TakeProfit;
            public string Strategy;
            public string Market;
            public string Broker;
            public int Quantity;
            public double Risk;

            public double BaseLevel;
            public double Tolerance;
            public double Offset;
            public double Spread;
            public double UpperBand;
            public double LowerBand;
            public double Range;
            public double Mean;
            public double Deviation;
            public double Skew;
            public double Kurtosis;
            public double Variance;
            public double Median;
            public double Momentum;
            public int Revision;
            public bool HasDetails;

            public int AlertCount;
            public int AlertLimit;
            public int AlertLevel;
            public int Level;
            public double Threshold;
            public bool HasSession;
            public double Balance;

            /// <summary>
            /// Every TradeStats starts allocated, so ReadStats can fill it in place and the panels
            /// can read fields without null checks when a block is absent.
            /// </summary>
            public TradeStats Entry = new TradeStats();
            public TradeStats Exit = new TradeStats();
            public TradeStats Stop = new TradeStats();
            public TradeStats Target = new TradeStats();
            public TradeStats Support = new TradeStats();
            public TradeStats Resistance = new TradeStats();
            public TradeStats Bid = new TradeStats();
            public TradeStats Ask = new TradeStats();
            public TradeStats Low = new TradeStats();
            public TradeStats High = new TradeStats();
            public TradeStats Open = new TradeStats();
            public TradeStats Close = new TradeStats();
            public TradeStats Fill = new TradeStats();
            public TradeStats Cancel = new TradeStats();
            public TradeStats Reference = new TradeStats();
            public TradeStats Baseline = new TradeStats();
            public TradeStats Margin = new TradeStats();
            public TradeStats Exposure = new TradeStats();
            public TradeStats Extra = new TradeStats();

            /// <summary>
            /// Buckets start as all-zero CounterBlocks. A missing JSON bucket therefore reads as
            /// Total 0 and is skipped by AddCounterRows.
            /// </summary>
            public CounterBlock FirstBucket = new CounterBlock();
            public CounterBlock SecondBucket = new CounterBlock();
            public CounterBlock ThirdBucket = new CounterBlock();
            public CounterBlock FourthBucket = new CounterBlock();
            public CounterBlock FifthBucket = new CounterBlock();

            /// <summary>
            /// String fields start at the resource placeholder rather than null. LoadSettings also
            /// falls back to that same placeholder for most absent strings.
            /// </summary>
            public string Headline = Resources.TextResources.DefaultSymbolName();
            public string Comment = Resources.TextResources.DefaultSymbolName();
            public string Label = Resources.TextResources.DefaultSymbolName();
            public string Kind = Resources.TextResources.DefaultSymbolName();
            /// <summary>
            /// Always allocated, so GetSessionEntries and the Clear in LoadSettings never meet a
            /// null list.
            /// </summary>
            public List<SessionEntry> Entries = new List<SessionEntry>();
            public string Currency = Resources.TextResources.DefaultSymbolName();
            public string CreatedAt = Resources.TextResources.DefaultSymbolName();
        }

        /// <summary>
        /// Counter block filled by ReadCounters. The five detail fields are meaningful only when
        /// HasDetails is true. Otherwise they stay 0.
        /// </summary>
        public class CounterBlock
        {
            public int Total;
            public int Wins;
            public int Losses;
            public int Breakevens;
            public double WinRate;
            public bool HasDetails;
            public double AverageGain;
            public double AverageLoss;
            public double Expectancy;
            public double Ratio;
            public string LongLabel;
            public string ShortLabel;
            public string TotalLabel;
            public double MinX;
            public double MaxX;
            public double MinY;
            public double MaxY;
            public double MinZ;
            public double MaxZ;
        }

        /// <summary>
        /// One CSV line. Fields follow the columns in order: 0 is the entry time, 1 to 8 are
        /// symbol, side, entry, stop and four targets, 9 is rank, 10 is kind, and 12 to 14 are
        /// label, exit price and exit time. A struct, so copies handed to callers are independent.
        /// </summary>
        public struct TradeRecord
        {
            public DateTime EntryTime;
            public string Symbol;
            public string Side;
            public double EntryPrice;
            public double StopPrice;
            public double Target1;
            public double Target2;
            public double Target3;
            public double Target4;
            public int Rank;
            public string Kind;
            public string Label;
            public double ExitPrice;
            public DateTime ExitTime;
            public bool HasExit;
        }

        /// <summary>
        /// One item of the details entries array. The optional flags and info objects are flattened
        /// into plain fields. Values are copied out of the JSON, so an entry does not depend on the
        /// disposed document.
        /// </summary>
        public struct SessionEntry
        {
            public int Id;
            public double Weight;
            public double Amount;
            public string Currency;
            public string Exchange;
            public int Rank;
            public int Quantity;
            public string Unit;
            public string Symbol;
            public string Note;
            public double Confidence;
            public string Source;
            public string Description;
            public double Score;
            public string Category;
            public int Priority;
            public int Depth;
            public int Age;
            public double Limit;
            public bool IsActive;
            public string Tag;
            public bool IsLinked;
            public bool IsLocked;
            public string Comment;
            public string Owner;
            public string Reason;
            public bool IsPinned;
            public double Bid;
            public double Ask;
            public double Spread;
            public double Midpoint;
            public string Region;
            public string Channel;
            public string Label;
            public bool IsHidden;
            public bool IsMuted;
            public string Code;
            public double Gain;
            public double Loss;
            public double Exposure;
            public int Shares;
            public int Lots;
            public int Fills;
            public int Cancels;
            public int Rejects;
            public int Retries;
            public int Hits;
            public int Misses;
        }

        /// <summary>
        /// Auto layout lets the runtime order these fields freely, and the struct is used only
        /// inside this class. Rows is a list reference, so every helper that gets the palette by
        /// ref appends to the same list.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct OverlayPalette
        {
            public Color PositiveColor;
            public Color NegativeColor;
            public Color WarningColor;
            public Color NeutralColor;
            public List<(string, string, Color)> Rows;
            public Color MutedColor;
        }
    }
}
