/*
 * Draws a composite profile overlay on the chart and publishes a bubble-tape snapshot that other
 * code reads from static fields. DrawCompositeProfileMap picks the instrument models to show from
 * a StrategyContext and splits the client area into a right-hand profile rectangle and a left
 * price-map rectangle. It draws the histogram, merges the Full and Centered bands of every model
 * into non-overlapping ranges, and caches those ranges in _tvLvnBands. It then draws band strips,
 * levels, a header and reference lines. BtwChartTick lets one instance hold the static s_btwOwner
 * slot, handles a pending navigation request, and republishes s_btwPub at most every 0.3 s, and
 * only when a content key changes. BuildCompositeMapCompactPanelLine turns the same context into a
 * one-line text summary.
 */
namespace Indicator18 {
    public sealed partial class Indicator18 : TradingPlatform.BusinessLayer.Indicator, TradingPlatform.BusinessLayer.IVolumeAnalysisIndicator, global::Contracts.IIndicatorHost {
        /// <summary>
        /// Shared version counter, incremented atomically for each published snapshot, so Timestamp
        /// values rise across all instances.
        /// </summary>
        private static int s_btwVer;
        /// <summary>
        /// Merged band ranges as (Low, High), replaced by a new array on each draw rather than
        /// changed in place.
        /// </summary>
        private (double, double)[] _tvLvnBands;
        /// <summary>
        /// End of the focus highlight, set 3 seconds ahead whenever a navigation request is
        /// consumed.
        /// </summary>
        private System.DateTime _btlFocusUntil;
        /// <summary>
        /// Key of the last snapshot this instance published; an unchanged key skips republishing.
        /// </summary>
        private string _btwPubKey;
        /// <summary>
        /// Alpha scale recomputed at the start of each DrawCompositeProfileMap call from the
        /// planning OmegaAlpha.
        /// </summary>
        private double _renderOmegaAlphaScale;

        private void BtwChartTick() {
            // Without BtwOpen or a running s_btwThread there is nothing to publish to, so no work
            // is done.
            if (!BtwOpen && s_btwThread == null) return;
            // Orphan adoption: with no owner and an orphan tick recorded, the instance whose chart
            // id equals s_btwOwnerChart takes over. The test is repeated under s_btwLock so only
            // one instance can win.
            if ((object)s_btwOwner == null && s_btwOrphanTk != 0L) {
                string chartId = OvChartIdSafe() ?? global::Resources.TextResources.DefaultSymbolName();
                lock (s_btwLock) {
                    // An empty chart id never adopts, even if s_btwOwnerChart is also empty.
                    if ((object)s_btwOwner == null && s_btwOrphanTk != 0L && chartId.Length > 0 && chartId == s_btwOwnerChart) {
                        s_btwOwner = this;
                        s_btwOrphanTk = 0L;
                        // Zeroing the publish time bypasses the throttle below, so the new owner
                        // publishes on this same call; its own stale key is discarded as well.
                        _btwPubAtTk = 0L;
                        _btwPubKey = global::Resources.TextResources.DefaultSymbolName();
                    }
                }
            }
            // Only the owning instance goes past this point; every other instance returns here.
            if ((object)s_btwOwner != (object)this) return;
            double tickSize = base.Symbol?.TickSize ?? 0.01;
            // The negated test also catches NaN, so a zero, negative or NaN tick size falls back
            // to 0.01, the same value used when there is no symbol.
            if (!(tickSize > 0d)) tickSize = 0.01;
            // The pending request is read from the static slot and then cleared, so it is acted on
            // once.
            BubbleTapeSyrotor navigation = s_btwSyrotor;
            if (navigation != null) {
                s_btwSyrotor = null;
                global::Trading.ChartThemes.TradeRecord target = navigation.Item;
                // BigTradeRow carries the target: OpenPrice holds the price, HighPrice the volume
                // and TickVolume the side, the same field mapping the export loop below uses.
                BigTradeRow focus = new BigTradeRow();
                focus.Time = target.Time;
                focus.OpenPrice = target.Price;
                focus.HighPrice = target.Volume;
                focus.TickVolume = target.Side;
                _btlFocus = focus;
                _btlFocusUntil = System.DateTime.UtcNow.AddSeconds(3d);
                BtlNavigate(target.Time, target.Price);
            }
            long nowTicks = System.DateTime.UtcNow.Ticks;
            // Throttle: 3,000,000 ticks is 0.3 s. A zero timestamp means nothing has been
            // published yet, so it never throttles.
            if (_btwPubAtTk != 0L && nowTicks - _btwPubAtTk < 3000000L) return;
            // The timestamp is taken before the key check, so a pass that finds an unchanged key
            // still starts a new 0.3 s window.
            _btwPubAtTk = nowTicks;
            System.Collections.Generic.List<BigTradeRow> rows = BtlCollectRows();
            // Each row is copied field by field: OpenPrice to Price, HighPrice to Volume, LowPrice
            // to BuyVolume, ClosePrice to SellVolume, EmaValue to MaxPrice, AtrValue to MinPrice
            // and TickVolume to Side.
            global::Trading.ChartThemes.TradeRecord[] records = new global::Trading.ChartThemes.TradeRecord[rows.Count];
            for (int i = 0; i < rows.Count; i++) {
                global::Trading.ChartThemes.TradeRecord record = default(global::Trading.ChartThemes.TradeRecord);
                record.Time = rows[i].Time;
                record.Price = rows[i].OpenPrice;
                record.Volume = rows[i].HighPrice;
                record.BuyVolume = rows[i].LowPrice;
                record.SellVolume = rows[i].ClosePrice;
                record.MaxPrice = rows[i].EmaValue;
                record.MinPrice = rows[i].AtrValue;
                record.Side = rows[i].TickVolume;
                records[i] = record;
            }
            int threshold = EffectiveMarkerThreshold();
            string symbolName = base.Symbol?.Name ?? global::Resources.TextResources.DefaultSymbolName();
            bool isLight = BtwQtLight();
            // Both colours are forced to full opacity, so the configured alpha affects neither the
            // key nor the snapshot.
            System.Drawing.Color buyColor = System.Drawing.Color.FromArgb(255, BigTradeBuyColor);
            System.Drawing.Color sellColor = System.Drawing.Color.FromArgb(255, BigTradeSellColor);
            string separator = global::Resources.TextResources.KeySeparator();
            // The key covers the row count, the first and last row times, the threshold, symbol,
            // theme, both colours and the tick size. Rows between the first and last can change
            // without changing the key while the count and endpoints stay the same.
            string publishKey = records.Length.ToString() + separator + (records.Length != 0 ? records[0].Time.Ticks.ToString() + global::Resources.TextResources.RangeSeparator() + records[records.Length - 1].Time.Ticks.ToString() : global::Resources.TextResources.DefaultSymbolName()) + separator + threshold.ToString() + separator + symbolName + separator + isLight.ToString() + separator + buyColor.ToArgb().ToString() + separator + sellColor.ToArgb().ToString() + separator + tickSize.ToString();
            // Skips only when the key matches and a snapshot is already published, so a cleared
            // s_btwPub is rebuilt even with the same key.
            if (publishKey == _btwPubKey && s_btwPub != null) return;
            _btwPubKey = publishKey;
            BubbleTapeSnapshot snapshot = new BubbleTapeSnapshot();
            snapshot.Items = records;
            snapshot.TickSize = tickSize;
            snapshot.Precision = threshold;
            snapshot.Caption = symbolName;
            snapshot.PrimaryColor = buyColor;
            snapshot.SecondaryColor = sellColor;
            snapshot.IsHighlighted = isLight;
            // The snapshot is filled completely before the single reference assignment below makes
            // it visible.
            snapshot.Timestamp = System.Threading.Interlocked.Increment(ref s_btwVer);
            s_btwPub = snapshot;
        }

        /// <summary>
        /// Treats the chart background as light when its relative luminance (weights 0.2126,
        /// 0.7152, 0.0722) is above 0.5. The default is a grey with LifecycleLookback on each
        /// channel. Mid grey 128,128,128 gives 128/255 ≈ 0.502, which counts as light. Any
        /// exception yields false, meaning dark.
        /// </summary>
        private static bool BtwQtLight() {
            try {
                System.Drawing.Color background = QtThemeColor(global::Resources.TextResources.ChartBackgroundKey(), System.Drawing.Color.FromArgb(LifecycleLookback, LifecycleLookback, LifecycleLookback));
                return (0.2126 * background.R + 0.7152 * background.G + 0.0722 * background.B) / 255d > 0.5;
            } catch {
                return false;
            }
        }

        /// <summary>
        /// Lays out and draws the whole composite map in order: profile background and edge,
        /// histogram, merged band strips, operating-model levels, header, then reference lines.
        /// Later steps paint over earlier ones.
        /// </summary>
        private void DrawCompositeProfileMap(System.Drawing.Graphics g, TradingPlatform.BusinessLayer.Chart.IChartWindow chartWindow, global::Model.StrategyContext renderSnapshot) {
            if (g == null || chartWindow == null || chartWindow.CoordinatesConverter == null || renderSnapshot == null) return;
            global::App.Planning.IndicatorState planning = renderSnapshot.Planning;
            double omegaAlpha = planning != null ? planning.OmegaAlpha : 0d;
            // Above 0.01, OmegaAlpha maps to 0.3 + 0.7·alpha, capped at 1 and floored at
            // IcebergIntervalCvThreshold. For example, alpha 0.5 gives 0.65. Otherwise the scale
            // is 1.
            _renderOmegaAlphaScale = omegaAlpha > 0.01 ? System.Math.Max(IcebergIntervalCvThreshold, System.Math.Min(1d, 0.3 + omegaAlpha * 0.7)) : 1d;
            System.Collections.Generic.List<global::Model.InstrumentState> renderModels = ResolveCompositeRenderModels(renderSnapshot);
            // Nothing is drawn when no composite is ready and there is no live model.
            if (renderModels.Count <= 0 && renderSnapshot.LiveModel == null) return;
            System.Drawing.Rectangle clientRect = chartWindow.ClientRectangle;
            // Needs more than 80 px of width and more than SwingLegLookback px of height.
            if (clientRect.Width <= 80 || !(clientRect.Height > SwingLegLookback)) return;
            // PrimaryModel falls back to the first render model, and OperatingModel falls back to
            // that result.
            global::Model.InstrumentState primaryModel = renderSnapshot.PrimaryModel ?? (renderModels.Count > 0 ? renderModels[0] : null);
            global::Model.InstrumentState operatingModel = renderSnapshot.OperatingModel ?? primaryModel;
            // The profile takes 15% of the width in delta-only mode and 30% otherwise. A 1000 px
            // window gives 150 or 300 px, never less than MicroLogHeartbeatIntervalSec.
            double profileShare = ShowProfileDeltaOnly ? 0.15 : 0.3;
            int profileWidth = System.Math.Max(MicroLogHeartbeatIntervalSec, (int)(clientRect.Width * profileShare));
            // Inset 4 px from the right and top, with a height of the client height minus 8 and at
            // least 20.
            System.Drawing.Rectangle profileRect = new System.Drawing.Rectangle(clientRect.Right - profileWidth - 4, clientRect.Top + 4, profileWidth, System.Math.Max(20, clientRect.Height - 8));
            // The price map starts 8 px from the left and takes what the profile, an 8 px margin
            // and TG_TRAIL_N leave. Its width never drops below LifecycleLookback.
            System.Drawing.Rectangle priceMapRect = new System.Drawing.Rectangle(clientRect.Left + 8, clientRect.Top + 4, System.Math.Max(LifecycleLookback, clientRect.Width - profileWidth - 8 - TG_TRAIL_N), System.Math.Max(20, clientRect.Height - 8));
            System.Drawing.Rectangle[] laneRects = new System.Drawing.Rectangle[] { profileRect };
            // Copies the list so the render list is untouched, then appends the operating model
            // and the ready live model when they are not already present.
            System.Collections.Generic.List<global::Model.InstrumentState> histogramModels = new System.Collections.Generic.List<global::Model.InstrumentState>(renderModels);
            if (operatingModel != null && !histogramModels.Contains(operatingModel)) histogramModels.Add(operatingModel);
            global::Model.InstrumentState liveModel = renderSnapshot.LiveModel;
            if (liveModel != null && liveModel.IsReady && !histogramModels.Contains(liveModel)) histogramModels.Add(liveModel);
            // Background and left edge line are drawn before the histogram so the histogram sits
            // on top.
            using (System.Drawing.SolidBrush backgroundBrush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(215, 14, 17, OvQuickBtnSize))) {
                g.FillRectangle(backgroundBrush, profileRect);
            }
            using (System.Drawing.Pen edgePen = new System.Drawing.Pen(System.Drawing.Color.FromArgb(50, 80, 120, SpringMaxRecoverySec), 1f)) {
                g.DrawLine(edgePen, profileRect.Left, profileRect.Top, profileRect.Left, profileRect.Bottom);
            }
            DrawCompositeProfileHistogram(g, chartWindow, laneRects, histogramModels);
            System.Collections.Generic.List<global::Model.TradeRecord> mergedBands = MergeAllLvnBands(histogramModels);
            // Caching the ranges is wrapped so a failure here does not stop the drawing. A new
            // array is assigned, so a reader holding the old one sees it unchanged.
            try {
                System.ValueTuple<double, double>[] bandRanges = new System.ValueTuple<double, double>[mergedBands.Count];
                for (int i = 0; i < mergedBands.Count; i++) bandRanges[i] = new System.ValueTuple<double, double>(mergedBands[i].Low, mergedBands[i].High);
                _tvLvnBands = bandRanges;
                volumeBandsUpdatedUtc = System.DateTime.UtcNow;
            } catch {
            }
            DrawLvnHorizontalBands(g, chartWindow, priceMapRect, profileRect, mergedBands);
            // Levels are drawn for the operating model only.
            if (operatingModel != null) {
                System.Collections.Generic.List<global::Model.InstrumentState> levelModels = new System.Collections.Generic.List<global::Model.InstrumentState>() { operatingModel };
                DrawCompositeProfileLevels(g, chartWindow, priceMapRect, laneRects, levelModels, operatingModel);
            }
            DrawCompositeMapHeader(g, priceMapRect, operatingModel, renderSnapshot.StatusText);
            DrawAdditionalReferenceLevels(g, chartWindow, priceMapRect, profileRect);
        }

        /// <summary>
        /// Collects the Full and Centered bands of every non-null model, sorts them by Low, and
        /// joins bands whose Low is within 0.005 of the running High. For example, [100,101] Full
        /// and [101.003,102] Centered become [100,102] Full. With fewer than two bands the list is
        /// returned as collected, unsorted.
        /// </summary>
        private static System.Collections.Generic.List<global::Model.TradeRecord> MergeAllLvnBands(System.Collections.Generic.List<global::Model.InstrumentState> models) {
            System.Collections.Generic.List<global::Model.TradeRecord> bands = new System.Collections.Generic.List<global::Model.TradeRecord>();
            if (models == null) return bands;
            for (int i = 0; i < models.Count; i++) {
                if (models[i] == null) continue;
                for (int j = 0; j < models[i].trades.Count; j++) {
                    global::Model.TradeRecord band = models[i].trades[j];
                    if (band.Kind == global::Model.BandKind.Full || band.Kind == global::Model.BandKind.Centered) bands.Add(band);
                }
            }
            if (!(bands.Count > 1)) return bands;
            bands.Sort((left, right) => left.Low.CompareTo(right.Low));
            System.Collections.Generic.List<global::Model.TradeRecord> merged = new System.Collections.Generic.List<global::Model.TradeRecord>();
            global::Model.TradeRecord current = bands[0];
            for (int i = 1; i < bands.Count; i++) {
                // The 0.005 tolerance is an absolute price distance, so touching or nearly
                // touching bands merge.
                if (bands[i].Low <= current.High + 0.005) {
                    // A band lying wholly inside the current one is absorbed; its Kind and
                    // Strength then play no part.
                    if (bands[i].High > current.High) {
                        // A new record is built so the models' own bands are not altered. Only
                        // Low, High, Kind and Strength are set; Full wins over Centered and the
                        // stronger Strength is kept.
                        global::Model.TradeRecord combined = new global::Model.TradeRecord() { Low = current.Low, High = bands[i].High };
                        combined.Kind = current.Kind == global::Model.BandKind.Full || bands[i].Kind == global::Model.BandKind.Full ? global::Model.BandKind.Full : global::Model.BandKind.Centered;
                        combined.Strength = System.Math.Max(current.Strength, bands[i].Strength);
                        current = combined;
                    }
                } else {
                    // A gap larger than the tolerance closes the current run and starts a new one.
                    merged.Add(current);
                    current = bands[i];
                }
            }
            // The last open run is added after the loop.
            merged.Add(current);
            return merged;
        }

        /// <summary>
        /// Draws each merged band as a horizontal strip from the price map's left edge to the
        /// profile's right edge, in red tones for Full and brown tones for Centered.
        /// </summary>
        private static void DrawLvnHorizontalBands(System.Drawing.Graphics g, TradingPlatform.BusinessLayer.Chart.IChartWindow chartWindow, System.Drawing.Rectangle priceMapRect, System.Drawing.Rectangle profileRect, System.Collections.Generic.List<global::Model.TradeRecord> mergedBands) {
            if (g == null || chartWindow?.CoordinatesConverter == null || mergedBands == null || mergedBands.Count <= 0) return;
            TradingPlatform.BusinessLayer.Chart.IChartWindowCoordinatesConverter converter = chartWindow.CoordinatesConverter;
            int left = priceMapRect.Left;
            int right = profileRect.Right;
            int width = right - left;
            using (System.Drawing.SolidBrush fullFill = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(TG_TRAIL_N, 240, 100, 100)))
            using (System.Drawing.SolidBrush centeredFill = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(DomSvaDiskCap, 200, 120, 100)))
            using (System.Drawing.Pen fullPen = new System.Drawing.Pen(System.Drawing.Color.FromArgb(35, 240, 100, 100), 0.5f) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dot })
            using (System.Drawing.Pen centeredPen = new System.Drawing.Pen(System.Drawing.Color.FromArgb(25, 200, 120, 100), 0.5f) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dot })
            using (System.Drawing.Font labelFont = new System.Drawing.Font(global::Resources.TextResources.FontFamilyName(), 5.5f, System.Drawing.FontStyle.Italic))
            using (System.Drawing.SolidBrush fullText = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(70, 240, 140, 140)))
            using (System.Drawing.SolidBrush centeredText = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(55, 200, 160, 140))) {
                for (int i = 0; i < mergedBands.Count; i++) {
                    global::Model.TradeRecord band = mergedBands[i];
                    int top = (int)System.Math.Round(converter.GetChartY(band.High));
                    int bottom = (int)System.Math.Round(converter.GetChartY(band.Low));
                    // Screen Y grows downward, so High usually maps above Low; the swap keeps top
                    // ≤ bottom whatever the converter returns.
                    if (top > bottom) {
                        int swap = top;
                        top = bottom;
                        bottom = swap;
                    }
                    // Bands wholly outside the price map are skipped, and the rest are clipped to
                    // it.
                    if (bottom < priceMapRect.Top || top > priceMapRect.Bottom) continue;
                    top = System.Math.Max(top, priceMapRect.Top);
                    bottom = System.Math.Min(bottom, priceMapRect.Bottom);
                    int height = bottom - top;
                    // Strips under 2 px are skipped, and the label is only drawn on strips at
                    // least 10 px tall.
                    if (height < 2) continue;
                    bool isFull = band.Kind == global::Model.BandKind.Full;
                    System.Drawing.SolidBrush fill = isFull ? fullFill : centeredFill;
                    System.Drawing.Pen pen = isFull ? fullPen : centeredPen;
                    System.Drawing.SolidBrush textBrush = isFull ? fullText : centeredText;
                    string label = isFull ? global::Resources.TextResources.FullLvnLabel() : global::Resources.TextResources.CenteredLvnLabel();
                    g.FillRectangle(fill, left, top, width, height);
                    g.DrawLine(pen, left, top, right, top);
                    g.DrawLine(pen, left, bottom, right, bottom);
                    if (!(height < 10)) {
                        System.Drawing.SizeF labelSize = g.MeasureString(label, labelFont);
                        // Centres the label vertically inside the strip, 4 px from its left.
                        g.DrawString(label, labelFont, textBrush, (float)(left + 4), top + (height - labelSize.Height) * 0.5f);
                    }
                }
            }
        }

        /// <summary>
        /// Draws a horizontal level from the chart's left edge to the lane's right edge. It adds an
        /// optional left label and a right-aligned price tag, each on a dark backing. Prices ≤ 0
        /// and lines more than 3 px outside chartRect are skipped.
        /// </summary>
        private void DrawFullWidthLevelLine(System.Drawing.Graphics g, TradingPlatform.BusinessLayer.Chart.IChartWindow chartWindow, System.Drawing.Rectangle chartRect, System.Drawing.Rectangle laneRect, double price, System.Drawing.Color color, float width, System.Drawing.Drawing2D.DashStyle dashStyle, string label, System.Drawing.Font labelFont) {
            if (price <= 0d) return;
            int y = (int)System.Math.Round(chartWindow.CoordinatesConverter.GetChartY(price));
            if (y < chartRect.Top - 3 || y > chartRect.Bottom + 3) return;
            using (System.Drawing.Pen linePen = new System.Drawing.Pen(color, width) { DashStyle = dashStyle }) {
                g.DrawLine(linePen, chartRect.Left, y, laneRect.Right, y);
            }
            if (!string.IsNullOrWhiteSpace(label)) {
                System.Drawing.SizeF labelSize = g.MeasureString(label, labelFont);
                float labelX = chartRect.Left + 4;
                using (System.Drawing.SolidBrush labelBackground = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(160, 10, 10, 10))) {
                    g.FillRectangle(labelBackground, labelX - 2f, y - labelSize.Height * 0.5f, labelSize.Width + 4f, labelSize.Height);
                }
                using (System.Drawing.SolidBrush labelBrush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(235, color))) {
                    g.DrawString(label, labelFont, labelBrush, labelX, y - labelSize.Height * 0.5f);
                }
            }
            string priceText = price.ToString(global::Resources.TextResources.PriceFormat());
            System.Drawing.SizeF priceSize = g.MeasureString(priceText, labelFont);
            // Right-aligns the price text 3 px inside the lane.
            float priceX = laneRect.Right - priceSize.Width - 3f;
            using (System.Drawing.SolidBrush priceBackground = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(140, 10, 10, 10))) {
                g.FillRectangle(priceBackground, priceX - 2f, y - priceSize.Height * 0.5f, priceSize.Width + 4f, priceSize.Height);
            }
            using (System.Drawing.SolidBrush priceBrush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(210, color))) {
                g.DrawString(priceText, labelFont, priceBrush, priceX, y - priceSize.Height * 0.5f);
            }
        }

        /// <summary>
        /// Same line and label as DrawFullWidthLevelLine, but spanning the price map to the
        /// profile's right edge and without the price tag.
        /// </summary>
        private void DrawCandleAreaLevelLine(System.Drawing.Graphics g, TradingPlatform.BusinessLayer.Chart.IChartWindow chartWindow, System.Drawing.Rectangle priceMapRect, System.Drawing.Rectangle profileRect, double price, System.Drawing.Color color, float width, System.Drawing.Drawing2D.DashStyle dashStyle, string label, System.Drawing.Font labelFont) {
            if (price <= 0d) return;
            int y = (int)System.Math.Round(chartWindow.CoordinatesConverter.GetChartY(price));
            if (y < priceMapRect.Top - 3 || y > priceMapRect.Bottom + 3) return;
            using (System.Drawing.Pen linePen = new System.Drawing.Pen(color, width) { DashStyle = dashStyle }) {
                g.DrawLine(linePen, priceMapRect.Left, y, profileRect.Right, y);
            }
            if (!string.IsNullOrWhiteSpace(label)) {
                System.Drawing.SizeF labelSize = g.MeasureString(label, labelFont);
                float labelX = priceMapRect.Left + 4;
                using (System.Drawing.SolidBrush labelBackground = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(160, 10, 10, 10))) {
                    g.FillRectangle(labelBackground, labelX - 2f, y - labelSize.Height * 0.5f, labelSize.Width + 4f, labelSize.Height);
                }
                using (System.Drawing.SolidBrush labelBrush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(235, color))) {
                    g.DrawString(label, labelFont, labelBrush, labelX, y - labelSize.Height * 0.5f);
                }
            }
        }

        /// <summary>
        /// Draws the previous-day high and low (magenta), the session open (cyan) and the unfilled
        /// naked POCs (orange) over the price map and profile.
        /// </summary>
        private void DrawAdditionalReferenceLevels(System.Drawing.Graphics g, TradingPlatform.BusinessLayer.Chart.IChartWindow chartWindow, System.Drawing.Rectangle priceMapRect, System.Drawing.Rectangle laneRect) {
            using (System.Drawing.Font labelFont = new System.Drawing.Font(global::Resources.TextResources.FontFamilyName(), 6.5f, System.Drawing.FontStyle.Bold)) {
                string priceFormat = global::Resources.TextResources.PriceFormat();
                // Each fixed level is drawn only when its price is positive.
                if (previousDayHigh > 0d) DrawCandleAreaLevelLine(g, chartWindow, priceMapRect, laneRect, previousDayHigh, System.Drawing.Color.FromArgb(200, 255, 0, 255), 1.2f, System.Drawing.Drawing2D.DashStyle.DashDot, global::Resources.TextResources.PreviousDayHighPrefix() + previousDayHigh.ToString(priceFormat), labelFont);
                if (previousDayLow > 0d) DrawCandleAreaLevelLine(g, chartWindow, priceMapRect, laneRect, previousDayLow, System.Drawing.Color.FromArgb(200, 255, 0, 255), 1.2f, System.Drawing.Drawing2D.DashStyle.DashDot, global::Resources.TextResources.PreviousDayLowPrefix() + previousDayLow.ToString(priceFormat), labelFont);
                if (_sessionOpen > 0d) DrawCandleAreaLevelLine(g, chartWindow, priceMapRect, laneRect, _sessionOpen, System.Drawing.Color.FromArgb(200, 0, 200, 255), 1.2f, System.Drawing.Drawing2D.DashStyle.DashDot, global::Resources.TextResources.SessionOpenPrefix() + _sessionOpen.ToString(priceFormat), labelFont);
                // Filled entries and those with no positive price are skipped.
                for (int i = 0; i < _nakedPocEntries.Count; i++) {
                    NakedPocEntry entry = _nakedPocEntries[i];
                    if (!entry.IsFilled && entry.Price > 0d) DrawCompositeLevelLine(g, chartWindow, priceMapRect, laneRect, entry.Price, System.Drawing.Color.FromArgb(200, 255, 165, 0), 1f, System.Drawing.Drawing2D.DashStyle.Dot, global::Resources.TextResources.NakedPocPrefix() + entry.Price.ToString(priceFormat), labelFont, false);
                }
            }
        }

        /// <summary>
        /// Builds a one-line summary. It starts with a status token (status text cut to 42, else
        /// active/idle of the operating model), then one token per ready render model, then a live
        /// token and notes cut to 44. Returns an empty string when no token was produced.
        /// </summary>
        internal static string BuildCompositeMapCompactPanelLine(global::Model.StrategyContext renderSnapshot) {
            System.Collections.Generic.List<global::Model.InstrumentState> renderModels = ResolveCompositeRenderModels(renderSnapshot);
            global::Model.InstrumentState primaryModel = renderSnapshot != null ? renderSnapshot.PrimaryModel : null;
            global::Model.InstrumentState liveModel = renderSnapshot != null ? renderSnapshot.LiveModel : null;
            global::Model.InstrumentState operatingModel = renderSnapshot != null ? renderSnapshot.OperatingModel : null;
            System.Collections.Generic.List<string> tokens = new System.Collections.Generic.List<string>();
            if (!string.IsNullOrWhiteSpace(renderSnapshot != null ? renderSnapshot.StatusText : null)) tokens.Add(global::Resources.TextResources.StatusPrefix() + CompactSummary(renderSnapshot.StatusText, 42));
            else if (operatingModel != null) tokens.Add(global::Resources.TextResources.StatusPrefix() + (operatingModel.IsActive ? global::Resources.TextResources.StatusActiveText() : global::Resources.TextResources.StatusIdleText()));
            for (int i = 0; i < renderModels.Count; i++) {
                // Uses reference equality to mark the primary model.
                string token = BuildCompositeRenderPanelToken(renderModels[i], (object)renderModels[i] == (object)primaryModel);
                // Tokens from models that are not ready come back empty and are dropped here.
                if (!string.IsNullOrWhiteSpace(token)) tokens.Add(token);
            }
            if (liveModel != null && liveModel.IsReady) tokens.Add(BuildCompositeLivePanelToken(liveModel, (object)liveModel == (object)operatingModel));
            if (!string.IsNullOrWhiteSpace(renderSnapshot != null ? renderSnapshot.NotesText : null)) tokens.Add(global::Resources.TextResources.NotesPrefix() + CompactSummary(renderSnapshot.NotesText, 44));
            if (!(tokens.Count > 0)) return string.Empty;
            return global::Resources.TextResources.CompositeLinePrefix() + string.Join(global::Resources.TextResources.TokenSeparator(), tokens.ToArray());
        }

        /// <summary>
        /// Formats one model as an optional primary marker and short tag, then the value low–high
        /// range, an optional label, detail cut to 14, and the four counts. Models that are null or
        /// not ready give an empty string.
        /// </summary>
        private static string BuildCompositeRenderPanelToken(global::Model.InstrumentState model, bool isPrimary) {
            if (model == null || !model.IsReady) return string.Empty;
            string primaryMarker = isPrimary ? global::Resources.TextResources.PrimaryMarker() : string.Empty;
            string shortTag = ResolveCompositeShortTag(model.Kind);
            string priceFormat = global::Resources.TextResources.PriceFormat();
            return primaryMarker + shortTag + global::Resources.TextResources.TagValueSeparator() + model.ValueLow.ToString(priceFormat) + global::Resources.TextResources.PriceRangeSeparator() + model.ValueHigh.ToString(priceFormat) + (string.IsNullOrWhiteSpace(model.Label) ? string.Empty : global::Resources.TextResources.LabelPrefix() + model.Label) + (string.IsNullOrWhiteSpace(model.Detail) ? string.Empty : global::Resources.TextResources.DetailPrefix() + CompactSummary(model.Detail, 14)) + global::Resources.TextResources.FirstCountLabel() + model.FirstCount.ToString() + global::Resources.TextResources.SecondCountLabel() + model.SecondCount.ToString() + global::Resources.TextResources.ThirdCountLabel() + model.ThirdCount.ToString() + global::Resources.TextResources.FourthCountLabel() + model.FourthCount.ToString();
        }

        /// <summary>
        /// Formats the live model with progress, anchor, the mid-to-high range and three live
        /// counts. The tag differs when the live model is also the operating model.
        /// </summary>
        private static string BuildCompositeLivePanelToken(global::Model.InstrumentState liveModel, bool isOperating) {
            if (liveModel == null || !liveModel.IsReady) return string.Empty;
            string liveTag = isOperating ? global::Resources.TextResources.OperatingLiveTag() : global::Resources.TextResources.LiveTag();
            string priceFormat = global::Resources.TextResources.PriceFormat();
            return liveTag + global::Resources.TextResources.ProgressPrefix() + liveModel.Progress.ToString(global::Resources.TextResources.ProgressFormat()) + global::Resources.TextResources.AnchorPrefix() + liveModel.AnchorPrice.ToString(priceFormat) + global::Resources.TextResources.MidPrefix() + liveModel.MidPrice.ToString(priceFormat) + global::Resources.TextResources.PriceRangeSeparator() + liveModel.ValueHigh.ToString(priceFormat) + global::Resources.TextResources.LiveFirstCountLabel() + liveModel.LiveFirstCount.ToString() + global::Resources.TextResources.LiveSecondCountLabel() + liveModel.LiveSecondCount.ToString() + global::Resources.TextResources.LiveThirdCountLabel() + liveModel.LiveThirdCount.ToString();
        }

        /// <summary>
        /// With CompositeMode 3 and a ready merged composite, returns only that model. Otherwise,
        /// including when the merged one is not ready, returns the ready first, second and third
        /// composites in that order, up to three.
        /// </summary>
        private static System.Collections.Generic.List<global::Model.InstrumentState> ResolveCompositeRenderModels(global::Model.StrategyContext renderSnapshot) {
            System.Collections.Generic.List<global::Model.InstrumentState> models = new System.Collections.Generic.List<global::Model.InstrumentState>();
            if (renderSnapshot == null) return models;
            int compositeMode = renderSnapshot.Settings.CompositeMode;
            global::Model.InstrumentState mergedModel = renderSnapshot.MergedComposite;
            if (compositeMode == 3 && mergedModel != null && mergedModel.IsReady) {
                models.Add(mergedModel);
                return models;
            }
            if (renderSnapshot.FirstComposite?.IsReady ?? false) models.Add(renderSnapshot.FirstComposite);
            if (renderSnapshot.SecondComposite?.IsReady ?? false) models.Add(renderSnapshot.SecondComposite);
            if (renderSnapshot.ThirdComposite?.IsReady ?? false) models.Add(renderSnapshot.ThirdComposite);
            return models;
        }

        /// <summary>
        /// 19% of the chart width capped at 192, but never less than 70 px per lane. An 800 px
        /// chart with one lane gives 152. With three lanes the 210 px floor wins over the cap.
        /// </summary>
        private static int ResolveCompositeProfileGutterWidth(System.Drawing.Rectangle chartRect, int laneCount) {
            int minimumWidth = 70 * System.Math.Max(1, laneCount);
            int proportionalWidth = (int)System.Math.Round(chartRect.Width * 0.19);
            return System.Math.Max(minimumWidth, System.Math.Min(192, proportionalWidth));
        }

        /// <summary>
        /// Splits the gutter into equal lanes with 8 px gaps, aligned to the right edge. A 152 px
        /// gutter with two lanes gives two 72 px lanes. The 22 px floor can push lanes past the
        /// gutter's left edge.
        /// </summary>
        private static System.Drawing.Rectangle[] ResolveCompositeLaneRects(System.Drawing.Rectangle gutterRect, int laneCount) {
            laneCount = System.Math.Max(1, laneCount);
            System.Drawing.Rectangle[] laneRects = new System.Drawing.Rectangle[laneCount];
            int gap = 8;
            int totalGap = gap * System.Math.Max(0, laneCount - 1);
            int laneWidth = System.Math.Max(22, (gutterRect.Width - totalGap) / laneCount);
            int totalWidth = laneWidth * laneCount + totalGap;
            int startX = gutterRect.Right - totalWidth;
            for (int i = 0; i < laneCount; i++) {
                int laneX = startX + i * (laneWidth + gap);
                laneRects[i] = new System.Drawing.Rectangle(laneX, gutterRect.Top, laneWidth, gutterRect.Height);
            }
            return laneRects;
        }

        /// <summary>
        /// Draws the backdrop only when at least one display band exists. A band is drawn only when
        /// TryResolveVerticalBandRect succeeds.
        /// </summary>
        private void DrawCompositePrimaryBands(System.Drawing.Graphics g, TradingPlatform.BusinessLayer.Chart.IChartWindow chartWindow, System.Drawing.Rectangle priceMapRect, global::Model.InstrumentState primaryModel) {
            if (primaryModel == null || !(primaryModel.trades.Count > 0)) return;
            System.Collections.Generic.List<global::Model.TradeRecord> displayBands = ResolvePrimaryDisplayBands(primaryModel);
            if (!(displayBands.Count > 0)) return;
            System.Drawing.Color baseColor = ResolveCompositeBaseColor(primaryModel.Kind);
            DrawCompositePrimaryBackdrop(g, priceMapRect);
            for (int i = 0; i < displayBands.Count; i++) {
                global::Model.TradeRecord band = displayBands[i];
                System.Drawing.Rectangle bandRect;
                if (TryResolveVerticalBandRect(chartWindow, priceMapRect, band.Low, band.High, out bandRect)) DrawCompositePrimaryBand(g, priceMapRect, bandRect, band, baseColor);
            }
        }

        private static void DrawCompositePrimaryBackdrop(System.Drawing.Graphics g, System.Drawing.Rectangle priceMapRect) {
            // Backdrop covers the right tenth of the price map, at least 32 px wide.
            System.Drawing.Rectangle backdropRect = new System.Drawing.Rectangle(priceMapRect.Right - System.Math.Max(32, priceMapRect.Width / 10), priceMapRect.Top, System.Math.Max(32, priceMapRect.Width / 10), priceMapRect.Height);
            using (System.Drawing.SolidBrush backdropBrush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(10, DomSvaDiskCap, DomSvaDiskCap, DomSvaDiskCap))) {
                g.FillRectangle(backdropBrush, backdropRect);
            }
        }

        /// <summary>
        /// Picks a shape by band kind, all anchored to the price map's right edge. Lower uses 32%
        /// of the width (min 34), Full 42% (min 46), Centered a ribbon from
        /// BuildCenteredRibbonRect, and Flat 12% (min TG_TRAIL_N) with no outline. Other kinds fill
        /// the band rectangle as is.
        /// </summary>
        private void DrawCompositePrimaryBand(System.Drawing.Graphics g, System.Drawing.Rectangle priceMapRect, System.Drawing.Rectangle bandRect, global::Model.TradeRecord band, System.Drawing.Color baseColor) {
            if (bandRect.Width <= 0 || !(bandRect.Height > 0)) return;
            System.Drawing.Color fillColor = ResolveCompositeBandColor(baseColor, band.Kind, band.Strength, false, true);
            // Edge alpha is the fill alpha plus 28, capped at 150. A fill alpha of 100 gives 128.
            System.Drawing.Color edgeColor = System.Drawing.Color.FromArgb(System.Math.Min(150, fillColor.A + 28), (int)baseColor.R, (int)baseColor.G, (int)baseColor.B);
            switch (band.Kind) {
            case global::Model.BandKind.Lower: {
                    int width = System.Math.Max(34, (int)System.Math.Round(priceMapRect.Width * 0.32));
                    System.Drawing.Rectangle rect = new System.Drawing.Rectangle(priceMapRect.Right - width, bandRect.Top, width, bandRect.Height);
                    using (System.Drawing.SolidBrush fill = new System.Drawing.SolidBrush(fillColor)) {
                        g.FillRectangle(fill, rect);
                    }
                    // Each kind caps its outline alpha differently: 124 for Lower, the edge alpha
                    // plus 4 up to 148 for Full, and 132 for Centered.
                    using (System.Drawing.Pen edge = new System.Drawing.Pen(System.Drawing.Color.FromArgb(System.Math.Min(124, (int)edgeColor.A), edgeColor), 1f)) {
                        g.DrawRectangle(edge, rect);
                    }
                    DrawCompositeBandTag(g, rect, ResolveCompositeBandTag(band.Kind), edgeColor, false);
                    break;
                }
            case global::Model.BandKind.Full: {
                    int width = System.Math.Max(46, (int)System.Math.Round(priceMapRect.Width * 0.42));
                    System.Drawing.Rectangle rect = new System.Drawing.Rectangle(priceMapRect.Right - width, bandRect.Top, width, bandRect.Height);
                    using (System.Drawing.SolidBrush fill = new System.Drawing.SolidBrush(fillColor)) {
                        g.FillRectangle(fill, rect);
                    }
                    using (System.Drawing.Pen edge = new System.Drawing.Pen(System.Drawing.Color.FromArgb(System.Math.Min(148, edgeColor.A + 4), edgeColor), 1f)) {
                        g.DrawRectangle(edge, rect);
                    }
                    DrawCompositeBandTag(g, rect, ResolveCompositeBandTag(band.Kind), edgeColor, false);
                    break;
                }
            case global::Model.BandKind.Centered: {
                    System.Drawing.Rectangle rect = BuildCenteredRibbonRect(priceMapRect, bandRect, 3);
                    using (System.Drawing.SolidBrush fill = new System.Drawing.SolidBrush(fillColor)) {
                        g.FillRectangle(fill, rect);
                    }
                    using (System.Drawing.Pen edge = new System.Drawing.Pen(System.Drawing.Color.FromArgb(System.Math.Min(132, (int)edgeColor.A), edgeColor), 1f)) {
                        g.DrawRectangle(edge, rect);
                    }
                    break;
                }
            case global::Model.BandKind.Flat: {
                    int width = System.Math.Max(TG_TRAIL_N, (int)System.Math.Round(priceMapRect.Width * 0.12));
                    System.Drawing.Rectangle rect = new System.Drawing.Rectangle(priceMapRect.Right - width, bandRect.Top, width, bandRect.Height);
                    using (System.Drawing.SolidBrush fill = new System.Drawing.SolidBrush(fillColor)) {
                        g.FillRectangle(fill, rect);
                    }
                    // Flat bands get a tag but no outline, and the tag call passes true instead of
                    // false.
                    DrawCompositeBandTag(g, rect, ResolveCompositeBandTag(band.Kind), edgeColor, true);
                    break;
                }
            default:
                using (System.Drawing.SolidBrush fill = new System.Drawing.SolidBrush(fillColor)) {
                    g.FillRectangle(fill, bandRect);
                }
                break;
            }
        }
    }
}
