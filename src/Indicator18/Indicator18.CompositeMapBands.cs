/*
 * Draws the composite price-map overlays and picks which price bands to show on the primary map.
 * Band selection runs from the model's trades list through MergeCompositeBandsForDisplay, which
 * joins near or overlapping bands of the same kind. ResolvePrimaryDisplayBands then keeps the
 * strongest Centered band and adds top-scored bands from three price windows, skipping candidates
 * that mostly overlap what is already chosen. The drawing helpers turn prices into chart
 * rectangles, ribbons, tags and headers, and the colour helpers map band kind, confidence and bin
 * flags to ARGB values. The state timeline reads the snapshots held in compositeEngine.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Net.Http;
using TradingPlatform.BusinessLayer;
using TradingPlatform.BusinessLayer.Utils;
using TradingPlatform.BusinessLayer.Chart;
using TextResources = Resources.TextResources;

namespace Indicator18
{
    public sealed partial class Indicator18 : Indicator, IVolumeAnalysisIndicator, Contracts.IIndicatorHost
    {
        /// <summary>
        /// Off by default, so DrawCompositeMapHeader returns early unless the user turns it on; 730
        /// is the ordering key passed to InputParameter.
        /// </summary>
        [InputParameter("Show composite MAP header badge (MAP LIVE q/k)", 730)]
        public bool ShowCompositeMapHeader = false;
        /// <summary>
        /// Held per indicator instance; DrawCompositeStateTimeline reads its PositionSnapshots to
        /// build the two timeline rows.
        /// </summary>
        private readonly Trading.StrategyState compositeEngine = new Trading.StrategyState();

        /// <summary>
        /// Draws a small right-aligned badge inside the price map, but only when the model's gda
        /// flag is set and the header option is on. When gci is set, a fixed resource string
        /// replaces the short horizon tag.
        /// </summary>
        private void DrawCompositeMapHeader(Graphics g, Rectangle priceMapRect, Model.InstrumentState operatingModel, string modeSummary)
        {
            if (g == null || operatingModel == null || !operatingModel.gda)
                return;

            if (!ShowCompositeMapHeader)
                return;

            string modeShort = operatingModel.gci
                ? TextResources.uO()
                : ResolveCompositeShortTag(operatingModel.A);
            // The header is the mode tag followed by c and E, both formatted with the same
            // resource format string, joined by resource separators.
            string header = TextResources.VA() + modeShort + TextResources.OC() + operatingModel.c.ToString(TextResources.bQ()) + TextResources.up() + operatingModel.E.ToString(TextResources.bQ());
            if (!string.IsNullOrWhiteSpace(modeSummary))
                header += TextResources.OD() + CompactSummary(modeSummary, 42);

            using (Font font = new Font(TextResources.aD(), 7.0f, FontStyle.Bold))
            {
                // The badge is sized from the measured text, so its width follows the header
                // length. It sits 18 px in from the map's right edge and 4 px below its top.
                SizeF size = g.MeasureString(header, font);
                RectangleF badgeRect = new RectangleF(
                    priceMapRect.Right - size.Width - 18f,
                    priceMapRect.Top + 4,
                    size.Width + 8f,
                    size.Height + 2f);
                // The border takes the horizon colour, so badges for different horizons can be
                // told apart by their outline alone.
                Color accentColor = ResolveCompositeBaseColor(operatingModel.A);

                using (SolidBrush bg = new SolidBrush(Color.FromArgb(88, 18, 18, 18)))
                    g.FillRectangle(bg, badgeRect);
                using (Pen border = new Pen(Color.FromArgb(108, accentColor), 1.0f))
                    g.DrawRectangle(border, badgeRect.X, badgeRect.Y, badgeRect.Width, badgeRect.Height);
                using (SolidBrush text = new SolidBrush(Color.FromArgb(228, 245, 245, 245)))
                    g.DrawString(header, font, text, new PointF(badgeRect.Left + 4f, badgeRect.Top + 1f));
            }
        }

        /// <summary>
        /// Builds the band list for the primary map. It starts with a copy of the highest-B
        /// Centered band, if there is one. It then adds up to two bands each from a window around
        /// the reference price, from above it and from below it. Each addition is skipped when it
        /// is at least 74% covered by an earlier pick. An empty or null model gives an empty list.
        /// </summary>
        private static List<Model.TradeRecord> ResolvePrimaryDisplayBands(Model.InstrumentState primaryModel)
        {
            List<Model.TradeRecord> resolved = new List<Model.TradeRecord>();
            if (primaryModel == null || primaryModel.trades.Count <= 0)
                return resolved;

            List<Model.TradeRecord> mergedBands = MergeCompositeBandsForDisplay(primaryModel.trades);
            if (mergedBands.Count <= 0)
                return resolved;

            // Only Centered bands compete here. Ties on B keep the first in merged order, which is
            // the lowest A.
            Model.TradeRecord strongestValue = mergedBands
                .Where(band => band != null && band.gbt == Model.BandKind.Centered)
                .OrderByDescending(band => band.B)
                .FirstOrDefault();
            if (strongestValue != null)
                resolved.Add(CloneCompositeBand(strongestValue));

            // Reference price and span fall back step by step when there is no Centered band, so
            // the window searches below still have a centre and a width.
            double referencePrice = ResolvePrimaryReferencePrice(primaryModel, strongestValue, mergedBands);
            double referenceSpan = ResolvePrimaryReferenceSpan(primaryModel, strongestValue, mergedBands);
            // The near window's half-width is the larger of 32% of the reference span and 1.6
            // average band thicknesses. For example, span 10 and thickness 1 give max(3.2, 1.6) =
            // 3.2.
            double defenseHalfSpan = Math.Max(referenceSpan * 0.32, ResolveAverageBandThickness(mergedBands) * 1.6);
            // The strongest band is left out of the searches so it cannot be picked a second time.
            // Its copy is already in resolved, so the coverage test also blocks near-identical
            // neighbours.
            List<Model.TradeRecord> zoneMergedBands = mergedBands.Where(band => !ReferenceEquals(band, strongestValue)).ToList();
            AddTopRankedBands(resolved, zoneMergedBands, referencePrice, defenseHalfSpan, 2, band => BandIntersectsWindow(band, referencePrice, defenseHalfSpan));
            AddTopRankedBands(resolved, zoneMergedBands, referencePrice, referenceSpan, 2, band => band != null && ResolveBandMidPrice(band) >= referencePrice);
            AddTopRankedBands(resolved, zoneMergedBands, referencePrice, referenceSpan, 2, band => band != null && ResolveBandMidPrice(band) < referencePrice);
            // The last pass runs only when no window added anything beyond the strongest band. It
            // then accepts any band and widens the span by 1.4 so more bands score on proximity.
            if (resolved.Count <= (strongestValue != null ? 1 : 0))
                AddTopRankedBands(resolved, zoneMergedBands, referencePrice, referenceSpan * 1.4, 2, band => band != null);
            // The final order uses centre 0 and span 0. With a zero span, tightness is always 0,
            // and for prices far from zero proximity is near 0 too. So the order is driven mostly
            // by B and kind priority, with ties broken by ascending A.
            return resolved.Where(x => x != null).OrderByDescending(x => ScoreCompositeBandForPrimaryDisplay(x, 0d, 0d)).ThenBy(x => x.A).ToList();
        }

        /// <summary>
        /// Sorts non-null bands by kind and then by A, and merges each one into the last merged
        /// band when the kinds match and ShouldMergeCompositeBands agrees. Bands of different kinds
        /// are never joined. Every output item is a clone, so widening A, a and B here never
        /// changes the caller's trade records.
        /// </summary>
        private static List<Model.TradeRecord> MergeCompositeBandsForDisplay(List<Model.TradeRecord> sourceBands)
        {
            List<Model.TradeRecord> ordered = sourceBands
                .Where(x => x != null)
                .OrderBy(x => x.gbt)
                .ThenBy(x => x.A)
                .ToList();
            List<Model.TradeRecord> merged = new List<Model.TradeRecord>();

            for (int i = 0; i < ordered.Count; i++)
            {
                Model.TradeRecord current = CloneCompositeBand(ordered[i]);
                if (merged.Count <= 0)
                {
                    merged.Add(current);
                    continue;
                }

                Model.TradeRecord previous = merged[merged.Count - 1];
                // Only the last merged band is compared. A band that keeps growing can therefore
                // absorb a chain of following bands, each one close to the grown range.
                if (previous.gbt == current.gbt && ShouldMergeCompositeBands(previous, current))
                {
                    previous.A = Math.Min(previous.A, current.A);
                    previous.a = Math.Max(previous.a, current.a);
                    // The merged band keeps the widest price range and the highest B of its parts.
                    // Its label is the first one that is not blank.
                    previous.B = Math.Max(previous.B, current.B);
                    if (string.IsNullOrWhiteSpace(previous.label))
                        previous.label = current.label;
                    continue;
                }

                merged.Add(current);
            }

            return merged;
        }

        /// <summary>
        /// Merges when the two ranges touch or overlap (gap &lt;= 0), or when the gap is within a
        /// limit set by kind. The limit is the larger of 15% of the narrower span and a
        /// kind-specific fraction of the wider span. Spans are floored at AbQuoteEqualityEpsilon so
        /// zero-width bands still give a positive limit.
        /// </summary>
        private static bool ShouldMergeCompositeBands(Model.TradeRecord left, Model.TradeRecord right)
        {
            if (left == null || right == null || left.gbt != right.gbt)
                return false;

            double leftSpan = Math.Max(AbQuoteEqualityEpsilon, left.a - left.A);
            double rightSpan = Math.Max(AbQuoteEqualityEpsilon, right.a - right.A);
            double gap = right.A - left.a;
            if (gap <= 0d)
                return true;

            double gapTolerance;
            switch (left.gbt)
            {
                case Model.BandKind.Flat:
                    gapTolerance = 0.65;
                    break;
                case Model.BandKind.Full:
                    gapTolerance = 0.45;
                    break;
                case Model.BandKind.Centered:
                    gapTolerance = 0.6;
                    break;
                case Model.BandKind.Lower:
                    gapTolerance = 0.25;
                    break;
                default:
                    gapTolerance = 0.35;
                    break;
            }

            // Example with left 100–102, right 102.5–103.5 and kind Centered: maxGap = max(1 ×
            // 0.15, 2 × 0.6) = 1.2 and gap 0.5, so they merge. As Lower the limit is max(0.15,
            // 0.5) = 0.5, and the 0.5 gap still merges because the test is <=.
            double maxGap = Math.Max(Math.Min(leftSpan, rightSpan) * 0.15, Math.Max(leftSpan, rightSpan) * gapTolerance);
            return gap <= maxGap;
        }

        /// <summary>
        /// Ranks the bands that pass the predicate by display score around centerPrice. It then
        /// appends copies of up to maxCount of them to resolved, in score order. A candidate is
        /// skipped when ResolveCompositeBandCoverage says an existing pick already covers 74% or
        /// more of its range. Bands added earlier in the same call count toward that coverage.
        /// </summary>
        private static void AddTopRankedBands(
            List<Model.TradeRecord> resolved,
            List<Model.TradeRecord> source,
            double centerPrice,
            double referenceSpan,
            int maxCount,
            Func<Model.TradeRecord, bool> predicate)
        {
            if (resolved == null || source == null || maxCount <= 0)
                return;

            List<Model.TradeRecord> candidates = source
                .Where(predicate)
                .OrderByDescending(band => ScoreCompositeBandForPrimaryDisplay(band, centerPrice, referenceSpan))
                .ToList();
            int added = 0;
            for (int i = 0; i < candidates.Count && added < maxCount; i++)
            {
                Model.TradeRecord candidate = candidates[i];
                double coverage = ResolveCompositeBandCoverage(resolved, candidate);
                if (coverage >= 0.74)
                    continue;

                resolved.Add(CloneCompositeBand(candidate));
                added++;
            }
        }

        /// <summary>
        /// The score is a weighted sum: 50% from Clamp01(B), 30% from kind priority, 15% from how
        /// close the band's middle is to centerPrice and 5% from tightness. Example: B 0.8, kind
        /// Full, middle at the centre and a span equal to 0.8 × referenceSpan gives 0.4 + 0.3 +
        /// 0.15 + 0 = 0.85.
        /// </summary>
        private static double ScoreCompositeBandForPrimaryDisplay(Model.TradeRecord band, double centerPrice, double referenceSpan)
        {
            if (band == null)
                return 0d;

            double kindPriority = ResolveCompositeBandDisplayPriority(band.gbt);
            // Distance is measured against at least twice the band's own span, so a wide band is
            // not pushed to zero proximity just because its middle is off-centre.
            double distanceSpan = Math.Max(referenceSpan, Math.Max(AbQuoteEqualityEpsilon, band.a - band.A) * 2d);
            double proximity = 1d - Math.Min(1d, Math.Abs(ResolveBandMidPrice(band) - centerPrice) / distanceSpan);
            double span = Math.Max(AbQuoteEqualityEpsilon, band.a - band.A);
            // Tightness is 0 once the span reaches 80% of the reference span, and nears 1 as the
            // span shrinks toward zero.
            double tightness = 1d - Math.Min(1d, span / Math.Max(referenceSpan * 0.8, span));
            return 0.5 * Clamp01(band.B) + 0.30 * kindPriority + 0.15 * proximity + 0.05 * tightness;
        }

        /// <summary>
        /// Kind weights for the score, from Full at 1.0 down to 0.55 for kinds not listed.
        /// </summary>
        private static double ResolveCompositeBandDisplayPriority(Model.BandKind kind)
        {
            switch (kind)
            {
                case Model.BandKind.Full:
                    return 1.0;
                case Model.BandKind.Centered:
                    return 0.85;
                case Model.BandKind.Flat:
                    return 0.72;
                case Model.BandKind.Lower:
                    return 0.60;
                default:
                    return 0.55;
            }
        }

        /// <summary>
        /// Returns the largest share of the candidate's range that overlaps any single band already
        /// chosen. Overlaps with several bands are not added together. Example: candidate 100–102
        /// and existing 101–105 overlap by 1 of 2, giving 0.5. Empty input or a null candidate
        /// gives 0.
        /// </summary>
        private static double ResolveCompositeBandCoverage(List<Model.TradeRecord> resolved, Model.TradeRecord candidate)
        {
            if (resolved == null || resolved.Count <= 0 || candidate == null)
                return 0d;

            double candidateSpan = Math.Max(AbQuoteEqualityEpsilon, candidate.a - candidate.A);
            double bestCoverage = 0d;
            for (int i = 0; i < resolved.Count; i++)
            {
                Model.TradeRecord existing = resolved[i];
                double overlapLow = Math.Max(existing.A, candidate.A);
                double overlapHigh = Math.Min(existing.a, candidate.a);
                if (overlapHigh <= overlapLow)
                    continue;

                double overlap = overlapHigh - overlapLow;
                bestCoverage = Math.Max(bestCoverage, overlap / candidateSpan);
            }

            return Clamp01(bestCoverage);
        }

        /// <summary>
        /// True when the band's A..a range touches the closed window centerPrice ± halfSpan,
        /// including a band that only touches its edge.
        /// </summary>
        private static bool BandIntersectsWindow(Model.TradeRecord band, double centerPrice, double halfSpan)
        {
            return band != null && band.a >= (centerPrice - halfSpan) && band.A <= (centerPrice + halfSpan);
        }

        /// <summary>
        /// Order of preference: the middle of the Centered band, then the model's gby when it is
        /// positive, then the middle of the median-position merged band. Returns 0 when none of
        /// these is available.
        /// </summary>
        private static double ResolvePrimaryReferencePrice(Model.InstrumentState model, Model.TradeRecord valueArea, List<Model.TradeRecord> mergedBands)
        {
            if (valueArea != null)
                return 0.5 * (valueArea.A + valueArea.a);
            if (model != null && model.gby > 0d)
                return model.gby;
            if (mergedBands != null && mergedBands.Count > 0)
                return ResolveBandMidPrice(mergedBands[mergedBands.Count / 2]);
            return 0d;
        }

        /// <summary>
        /// Takes the largest of the Centered band's width, model.a − model.B when that is positive,
        /// and 3.2 average band thicknesses. The result is floored at AbQuoteEqualityEpsilon so
        /// later divisions never use zero.
        /// </summary>
        private static double ResolvePrimaryReferenceSpan(Model.InstrumentState model, Model.TradeRecord valueArea, List<Model.TradeRecord> mergedBands)
        {
            double span = 0d;
            if (valueArea != null)
                span = Math.Max(span, valueArea.a - valueArea.A);
            if (model != null && model.a > model.B)
                span = Math.Max(span, model.a - model.B);
            span = Math.Max(span, ResolveAverageBandThickness(mergedBands) * 3.2);
            return Math.Max(span, AbQuoteEqualityEpsilon);
        }

        /// <summary>
        /// Averages the a − A widths of non-null bands, each floored at the epsilon. It returns 1
        /// for a null list, an empty list or a list of only nulls, so callers always get a positive
        /// thickness.
        /// </summary>
        private static double ResolveAverageBandThickness(List<Model.TradeRecord> bands)
        {
            if (bands == null || bands.Count <= 0)
                return 1d;

            double span = 0d;
            int count = 0;
            for (int i = 0; i < bands.Count; i++)
            {
                Model.TradeRecord band = bands[i];
                if (band == null)
                    continue;
                span += Math.Max(AbQuoteEqualityEpsilon, band.a - band.A);
                count++;
            }

            return count > 0 ? (span / count) : 1d;
        }

        /// <summary>
        /// Copies only A, a, gbt, B and label. Other fields of the source record are not carried
        /// over to the display copy.
        /// </summary>
        private static Model.TradeRecord CloneCompositeBand(Model.TradeRecord band)
        {
            if (band == null)
                return null;

            return new Model.TradeRecord
            {
                A = band.A,
                a = band.a,
                gbt = band.gbt,
                B = band.B,
                label = band.label
            };
        }

        private static double ResolveBandMidPrice(Model.TradeRecord band)
        {
            return band != null ? 0.5 * (band.A + band.a) : 0d;
        }

        /// <summary>
        /// Joins the short horizon tag, a resource separator and the caller's suffix.
        /// </summary>
        private static string BuildCompositeLevelLabel(string horizonTag, string suffix)
        {
            string shortTag = ResolveCompositeShortTag(horizonTag);
            return shortTag + TextResources.cA() + suffix;
        }

        /// <summary>
        /// Fills an 11 px strip across the top of the lane in the horizon colour and writes the
        /// short tag, plus c when a model is given. A null model falls back to the default tag and
        /// colour, because both resolvers treat null and empty tags alike.
        /// </summary>
        private static void DrawCompositeLaneHeader(
            Graphics g,
            Rectangle laneRect,
            Model.InstrumentState model,
            Font headerFont)
        {
            string headerTag = ResolveCompositeShortTag((model != null) ? model.A : null);
            if (model != null)
                headerTag += TextResources.OC() + model.c.ToString(TextResources.DG());
            Rectangle headerRect = new Rectangle(laneRect.Left + 1, laneRect.Top + 1, laneRect.Width - 2, 11);
            Color accentColor = ResolveCompositeBaseColor((model != null) ? model.A : string.Empty);
            using (SolidBrush bg = new SolidBrush(Color.FromArgb(64, accentColor)))
                g.FillRectangle(bg, headerRect);
            using (SolidBrush text = new SolidBrush(Color.FromArgb(235, 245, 245, 245)))
                g.DrawString(headerTag, headerFont, text, new PointF(headerRect.Left + 3, headerRect.Top - 1));
        }

        /// <summary>
        /// Converts the two prices to chart Y through the window's converter and orders them so
        /// either price may be the higher. The result is clipped to referenceRect. It returns false
        /// when the converter is missing, the reference is empty, or the band lies fully outside. A
        /// band that collapses to one pixel is kept at height 1.
        /// </summary>
        private static bool TryResolveVerticalBandRect(
            TradingPlatform.BusinessLayer.Chart.IChartWindow chartWindow,
            Rectangle referenceRect,
            double priceLow,
            double priceHigh,
            out Rectangle rect)
        {
            rect = Rectangle.Empty;
            if (chartWindow == null || chartWindow.CoordinatesConverter == null || referenceRect.Width <= 0 || referenceRect.Height <= 0)
                return false;

            int yA = (int)Math.Round(chartWindow.CoordinatesConverter.GetChartY(priceLow));
            int yB = (int)Math.Round(chartWindow.CoordinatesConverter.GetChartY(priceHigh));
            int top = Math.Max(referenceRect.Top, Math.Min(yA, yB));
            int bottom = Math.Min(referenceRect.Bottom, Math.Max(yA, yB));
            if (bottom < referenceRect.Top || top > referenceRect.Bottom)
                return false;

            int height = Math.Max(1, bottom - top);
            rect = new Rectangle(referenceRect.Left, top, referenceRect.Width, height);
            return rect.Width > 0 && rect.Height > 0;
        }

        /// <summary>
        /// The ribbon is at least minWidth and at least 1/36 of the outer width (for example 720 px
        /// gives 20). It sits 3 px in from the right edge and spans the band's vertical extent.
        /// </summary>
        private static Rectangle BuildCenteredRibbonRect(Rectangle outerRect, Rectangle bandRect, int minWidth)
        {
            int ribbonWidth = Math.Max(minWidth, Math.Max(2, outerRect.Width / 36));
            int left = outerRect.Right - ribbonWidth - 3;
            return new Rectangle(left, bandRect.Top, ribbonWidth, bandRect.Height);
        }

        /// <summary>
        /// Width is the requested value, capped at the outer width and never below 3 px, and the
        /// ribbon is flush with the right edge.
        /// </summary>
        private static Rectangle BuildRightRibbonRect(Rectangle outerRect, Rectangle bandRect, int width)
        {
            int ribbonWidth = Math.Max(3, Math.Min(outerRect.Width, width));
            return new Rectangle(outerRect.Right - ribbonWidth, bandRect.Top, ribbonWidth, bandRect.Height);
        }

        /// <summary>
        /// Draws a dark label box at the band's top-right corner. It skips blank text, bands
        /// shorter than 8 px (compact) or 12 px, and bands too narrow to give the tag more than 4
        /// px.
        /// </summary>
        private static void DrawCompositeBandTag(Graphics g, Rectangle bandRect, string text, Color color, bool compact)
        {
            if (string.IsNullOrWhiteSpace(text) || bandRect.Height < (compact ? 8 : 12))
                return;

            using (Font font = new Font(TextResources.aD(), compact ? 5.8f : 6.2f, FontStyle.Bold))
            {
                SizeF size = g.MeasureString(text, font);
                float tagWidth = Math.Min(bandRect.Width - 2, size.Width + 4f);
                if (tagWidth <= 4f)
                    return;

                RectangleF tagRect = new RectangleF(bandRect.Right - tagWidth - 1f, bandRect.Top + 1, tagWidth, size.Height + 1f);
                using (SolidBrush bg = new SolidBrush(Color.FromArgb(92, 18, 18, 18)))
                    g.FillRectangle(bg, tagRect);
                using (SolidBrush fg = new SolidBrush(Color.FromArgb(220, color)))
                    g.DrawString(text, font, fg, new PointF(tagRect.Left + 2f, tagRect.Top));
            }
        }

        /// <summary>
        /// Kinds not listed map to an empty string, which DrawCompositeBandTag then skips, so those
        /// bands get no tag.
        /// </summary>
        private static string ResolveCompositeBandTag(Model.BandKind kind)
        {
            switch (kind)
            {
                case Model.BandKind.Lower:
                    return TextResources.sR();
                case Model.BandKind.Full:
                    return TextResources.OA();
                case Model.BandKind.Centered:
                    return TextResources.Va();
                case Model.BandKind.Flat:
                    return TextResources.kr();
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Draws a stepped line: from each point down or up to the next point's Y, then across to
        /// its X. A list with fewer than two points draws nothing.
        /// </summary>
        private static void DrawRidgeLine(Graphics g, Pen pen, List<Point> edges)
        {
            for (int i = 0; i < edges.Count - 1; i++)
            {
                g.DrawLine(pen, edges[i].X, edges[i].Y, edges[i].X, edges[i + 1].Y);
                g.DrawLine(pen, edges[i].X, edges[i + 1].Y, edges[i + 1].X, edges[i + 1].Y);
            }
        }

        /// <summary>
        /// t is clamped to 0..1 and each channel is truncated toward from. For example, red from 0
        /// to 255 at t 0.5 gives 127.
        /// </summary>
        private static Color LerpColor(Color from, Color to, double t)
        {
            t = Math.Max(0d, Math.Min(1d, t));
            return Color.FromArgb(
                from.A + (int)((to.A - from.A) * t),
                from.R + (int)((to.R - from.R) * t),
                from.G + (int)((to.G - from.G) * t),
                from.B + (int)((to.B - from.B) * t));
        }

        /// <summary>
        /// The checks run in a fixed order: gbp returns a fixed highlight, then gbr returns a muted
        /// buy or sell colour, and neither depends on intensity. Otherwise the alpha starts at 200
        /// when gbq is set, else 150, and rises toward 255 with intensity.
        /// </summary>
        private static Color ResolveCompositeDeltaBarColor(Model.BarMetrics bin, bool isBuySide, double intensity = 1.0, bool isImbalanceStrong = false)
        {
            if (bin.gbp)
                return Color.FromArgb(220, 255, 240, 100);
            if (bin.gbr)
                return isBuySide
                    ? Color.FromArgb(130, 50, 130, 70)
                    : Color.FromArgb(130, 150, 55, 55);

            int alpha = bin.gbq ? 200 : 150;
            // Example: base 150 and intensity 0.5 give 202.5, which Math.Round's default to-even
            // rounding turns into 202. The result is then kept within 80..255.
            int effectiveAlpha = (int)System.Math.Round(alpha + (255 - alpha) * intensity);
            effectiveAlpha = System.Math.Max(80, System.Math.Min(255, effectiveAlpha));

            if (isImbalanceStrong)
            {
                return isBuySide
                    ? Color.FromArgb(effectiveAlpha, 60, 255, 130)
                    : Color.FromArgb(effectiveAlpha, 255, 80, 100);
            }

            if (isBuySide)
            {
                // The main channel grows with intensity; intensity 0.5 gives green 190 on the buy
                // side and red 210 on the sell side.
                int g = (int)(160 + 60 * intensity);
                return Color.FromArgb(effectiveAlpha, 40, g, 90);
            }
            else
            {
                int r = (int)(180 + 60 * intensity);
                return Color.FromArgb(effectiveAlpha, r, 60, 60);
            }
        }

        /// <summary>
        /// Checks the tag's prefix without regard to case, in a fixed order, and the first match
        /// wins. Blank or unmatched tags get the default colour. ResolveCompositeShortTag uses the
        /// same prefixes in the same order, so a tag's colour and short label always match.
        /// </summary>
        private static Color ResolveCompositeBaseColor(string horizonTag)
        {
            if (!string.IsNullOrWhiteSpace(horizonTag))
            {
                if (horizonTag.StartsWith(TextResources.sD(), StringComparison.OrdinalIgnoreCase))
                    return Color.FromArgb(188, 120, 230, 190);
                if (horizonTag.StartsWith(TextResources.VB(), StringComparison.OrdinalIgnoreCase))
                    return Color.FromArgb(182, 142, 96, 220);
                if (horizonTag.StartsWith(TextResources.sN(), StringComparison.OrdinalIgnoreCase))
                    return Color.FromArgb(182, 255, 170, 70);
            }

            return Color.FromArgb(182, 90, 180, 255);
        }

        /// <summary>
        /// The base alpha depends on the band kind and is highest for lanes, lower for the primary
        /// map and lowest otherwise. It is scaled by 0.7 + 0.55 × Clamp01(confidence) and capped at
        /// 168. Example: a Full band in a lane with confidence 1 gives 64 × 1.25 = 80.
        /// </summary>
        private static Color ResolveCompositeBandColor(Color baseColor, Model.BandKind kind, double confidence, bool isLane, bool isPrimary)
        {
            int baseAlpha;
            switch (kind)
            {
                case Model.BandKind.Lower:
                    baseAlpha = isLane ? 34 : (isPrimary ? 8 : 5);
                    break;
                case Model.BandKind.Full:
                    baseAlpha = isLane ? 64 : (isPrimary ? 14 : 10);
                    break;
                case Model.BandKind.Centered:
                    baseAlpha = isLane ? 48 : (isPrimary ? 12 : 8);
                    break;
                case Model.BandKind.Flat:
                    baseAlpha = isLane ? 28 : (isPrimary ? 7 : 5);
                    break;
                default:
                    baseAlpha = isLane ? 34 : (isPrimary ? 10 : 6);
                    break;
            }

            int alpha = Math.Max(0, Math.Min(168, (int)System.Math.Round(baseAlpha * (0.7 + 0.55 * Clamp01(confidence)))));
            return Color.FromArgb(alpha, baseColor.R, baseColor.G, baseColor.B);
        }

        /// <summary>
        /// Both modes give gbp bins the same highlight and then test gbr. Plain bins are stronger
        /// when gbq is set; the TPO and non-TPO cases differ only in their RGB values.
        /// </summary>
        private static Color ResolveCompositeHistogramColor(Color baseColor, Model.BarMetrics bin, bool isTpo)
        {
            if (isTpo)
            {
                if (bin.gbp)
                    return Color.FromArgb(210, 250, 235, 160);
                if (bin.gbr)
                    return Color.FromArgb(160, 40, 120, 130);
                int alpha = bin.gbq ? 160 : 120;
                return Color.FromArgb(alpha, 60, 180, 180);
            }
            else
            {
                if (bin.gbp)
                    return Color.FromArgb(210, 250, 235, 160);
                if (bin.gbr)
                    return Color.FromArgb(160, 180, 100, 60);
                int alpha = bin.gbq ? 160 : 120;
                return Color.FromArgb(alpha, 220, 155, 50);
            }
        }

        private static string ResolveCompositeShortTag(string horizonTag)
        {
            if (!string.IsNullOrWhiteSpace(horizonTag))
            {
                if (horizonTag.StartsWith(TextResources.sD(), StringComparison.OrdinalIgnoreCase))
                    return TextResources.CT();
                if (horizonTag.StartsWith(TextResources.VB(), StringComparison.OrdinalIgnoreCase))
                    return TextResources.Vb();
                if (horizonTag.StartsWith(TextResources.sN(), StringComparison.OrdinalIgnoreCase))
                    return TextResources.cX();
            }

            return TextResources.aW();
        }

        /// <summary>
        /// Width is half the map width with a 260 px floor, but not more than the map width minus
        /// DomSvaDiskCap (itself floored at 260, then at 120 in the second step). The strip is 22
        /// px tall and sits 28 px above the map's bottom edge.
        /// </summary>
        private static Rectangle ResolveCompositeStateTimelineRect(Rectangle priceMapRect)
        {
            int width = Math.Min(Math.Max(260, priceMapRect.Width / 2), Math.Max(260, priceMapRect.Width - DomSvaDiskCap));
            width = Math.Min(width, Math.Max(120, priceMapRect.Width - DomSvaDiskCap));

            int height = 22;

            return new Rectangle(priceMapRect.Left + 8, priceMapRect.Bottom - 28, width, height);
        }

        /// <summary>
        /// Draws two rows of coloured cells from the newest 64 non-null engine snapshots. The
        /// snapshots are reversed after taking so the oldest is on the left. The top row uses
        /// ResolveLive15mTimelineColor and the bottom row uses ResolveTimelineColor. At least two
        /// snapshots are needed, and maps 60 px wide or less, or 24 px tall or less, are skipped.
        /// </summary>
        private void DrawCompositeStateTimeline(Graphics g, Rectangle priceMapRect)
        {
            if (g == null || priceMapRect.Width <= 60 || priceMapRect.Height <= 24)
                return;

            List<Trading.PositionSnapshot> timelineSnapshots = compositeEngine.PositionSnapshots
                .Where(snapshot => snapshot != null)
                .OrderByDescending(snapshot => snapshot.Time)
                .Take(64).Reverse()
                .ToList();
            if (timelineSnapshots.Count <= 1)
                return;

            Rectangle timelineRect = ResolveCompositeStateTimelineRect(priceMapRect);
            Rectangle topRow = new Rectangle(timelineRect.Left, timelineRect.Top, timelineRect.Width, 8);
            Rectangle bottomRow = new Rectangle(timelineRect.Left, timelineRect.Top + 10, timelineRect.Width, 12);

            using (SolidBrush bg = new SolidBrush(Color.FromArgb(54, 8, 8, 8)))
                g.FillRectangle(bg, timelineRect);
            using (SolidBrush laneBrush = new SolidBrush(Color.FromArgb(64, 12, 12, 12)))
            {
                g.FillRectangle(laneBrush, topRow);
                g.FillRectangle(laneBrush, bottomRow);
            }

            // The step is (width − 1) / (count − 1), so the first cell starts at the left edge and
            // the last starts 1 px short of the right edge. For example, width 300 with 64
            // snapshots gives about 4.75 px.
            float cellWidth = timelineSnapshots.Count > 1
                ? (float)(timelineRect.Width - 1) / (timelineSnapshots.Count - 1)
                : 0f;
            for (int i = 0; i < timelineSnapshots.Count; i++)
            {
                Trading.PositionSnapshot snapshot = timelineSnapshots[i];
                // Each cell is widened by 1 px and kept at least 2 px wide, so fractional steps
                // leave no gaps between neighbours.
                RectangleF topCell = new RectangleF(topRow.Left + i * cellWidth, topRow.Top, Math.Max(2f, cellWidth + 1f), topRow.Height);
                RectangleF bottomCell = new RectangleF(bottomRow.Left + i * cellWidth, bottomRow.Top, Math.Max(2f, cellWidth + 1f), bottomRow.Height);
                Color topColor = ResolveLive15mTimelineColor(snapshot);
                Color bottomColor = ResolveTimelineColor(snapshot);
                using (SolidBrush topBrush = new SolidBrush(Color.FromArgb(172, topColor)))
                    g.FillRectangle(topBrush, topCell);
                using (SolidBrush bottomBrush = new SolidBrush(Color.FromArgb(154, bottomColor)))
                    g.FillRectangle(bottomBrush, bottomCell);
            }

            using (Pen dividerPen = new Pen(Color.FromArgb(88, 180, 180, 180), 1f))
                g.DrawLine(dividerPen, timelineRect.Left, bottomRow.Top - 2, timelineRect.Right, bottomRow.Top - 2);
            using (Pen borderPen = new Pen(Color.FromArgb(110, 170, 170, 170), 1f))
            {
                g.DrawRectangle(borderPen, timelineRect);
                g.DrawRectangle(borderPen, topRow);
                g.DrawRectangle(borderPen, bottomRow);
            }
            using (Font font = new Font(TextResources.aD(), 7.2f, FontStyle.Bold))
                using (SolidBrush fg = new SolidBrush(Color.FromArgb(210, 245, 245, 245)))
                {
                    // Both row captions are drawn 12 px above the strip, the second one 78 px to
                    // the right of the first.
                    g.DrawString(TextResources.VC(), font, fg, new PointF(timelineRect.Left + 2, timelineRect.Top - 12));
                    g.DrawString(TextResources.Vc(), font, fg, new PointF(timelineRect.Left + 78, timelineRect.Top - 12));
                }

            DrawLive15mTimelineLegend(g, timelineRect);
        }

        /// <summary>
        /// Draws a 148 px legend strip just below the timeline's right end, with one colour swatch
        /// per resource caption. It is skipped when the timeline is 120 px wide or less.
        /// </summary>
        private static void DrawLive15mTimelineLegend(Graphics g, Rectangle timelineRect)
        {
            if (g == null || timelineRect.Width <= 120)
                return;

            Rectangle legendRect = new Rectangle(timelineRect.Right - 150, timelineRect.Bottom + 4, 148, 14);
            using (SolidBrush bg = new SolidBrush(Color.FromArgb(56, 8, 8, 8)))
                g.FillRectangle(bg, legendRect);

            DrawLive15mLegendItem(g, legendRect.Left + 4, legendRect.Top + 3, Color.FromArgb(176, 112, 124, 142), TextResources.VD());
            DrawLive15mLegendItem(g, legendRect.Left + 52, legendRect.Top + 3, Color.FromArgb(176, 72, 156, 120), TextResources.Vd());
            DrawLive15mLegendItem(g, legendRect.Left + 100, legendRect.Top + 3, Color.FromArgb(196, 88, 188, 214), TextResources.VE());
            DrawLive15mLegendItem(g, legendRect.Left + 148, legendRect.Top + 3, Color.FromArgb(196, 104, 226, 126), TextResources.jk());
            using (Pen borderPen = new Pen(Color.FromArgb(90, 150, 150, 150), 1f))
                g.DrawRectangle(borderPen, legendRect);
        }

        /// <summary>
        /// Draws an 8 px swatch with its caption 11 px to the right. The font and brush are created
        /// and disposed on every call.
        /// </summary>
        private static void DrawLive15mLegendItem(Graphics g, int x, int y, Color color, string text)
        {
            Rectangle swatch = new Rectangle(x, y + 1, 8, 8);
            using (SolidBrush brush = new SolidBrush(color))
                g.FillRectangle(brush, swatch);
            using (Font font = new Font(TextResources.aD(), 6.0f, FontStyle.Bold))
                using (SolidBrush text_brush = new SolidBrush(Color.FromArgb(210, 240, 240, 240)))
                    g.DrawString(text, font, text_brush, new PointF(x + 11, y - 2));
        }
    }
}
