/*
 * Four voting rules read a shared FluxContext and each return a FluxResult. Kind Standard means no
 * vote. Otherwise a positive side gives Compact and a negative side gives Detailed, always with
 * Price 1 and a side-specific label. The wall rule scans Extras for the nearest qualifying wall,
 * the cluster and absorption rules walk Candles and SwingPoints newest first, and the reference
 * rule compares LastPrice with Volume. Two small record types close the file.
 */
using System;
using App.Planning;
using Contracts;
using TradingPlatform.BusinessLayer;

namespace Indicator18
{
    public sealed partial class Indicator18 : Indicator, IVolumeAnalysisIndicator, IIndicatorHost
    {
        #region Strategy rules

        /// <summary>
        /// The wall proximity rule. Looks for the nearest wall on the correct side of the last price (bid walls below,
        /// ask walls above) within the proximity reach and votes toward it.
        /// </summary>
        public sealed partial class LevelProximitySignal : FluxSignal
        {
            /// <summary>
            /// Reach in ticks. Values below 1 are raised to 1 when the reach is computed.
            /// </summary>
            public int ProximityMultiplier = 6;
            /// <summary>
            /// Compared against each wall's AgeSec, so walls younger than this are ignored.
            /// </summary>
            public double MinLevelBars = 5d;

            /// <summary>
            /// Keeps the closest qualifying wall within reach. For example, with tick 0.25, reach
            /// is 1.5; at last price 100, a bid at 99 (distance 1) loses to an ask at 100.5
            /// (distance 0.5), so side is -1 and the result is Detailed.
            /// </summary>
            public FluxResult GetProfile(FluxContext context, FluxDirection direction)
            {
                FluxWallSnapshot[] walls = context.Extras;
                // With no walls, no price or no tick size, the rule abstains.
                if (walls == null || walls.Length == 0 || context.LastPrice <= 0d || context.TickSize <= 0d) return new FluxResult { Kind = FluxDirection.Standard };

                double reach = Math.Max(1, ProximityMultiplier) * context.TickSize;
                double nearest = double.MaxValue;
                int side = 0;
                for (int i = 0; i < walls.Length; i++)
                {
                    FluxWallSnapshot wall = walls[i];
                    if (wall.AgeSec < MinLevelBars) continue;
                    // A positive MinLevelStrength also drops smaller walls; zero or less turns
                    // this check off.
                    if (MinLevelStrength > 0d && wall.Size < MinLevelStrength) continue;
                    // A wall exactly at the last price passes both side checks.
                    if (wall.IsBid && wall.Price > context.LastPrice) continue;
                    if (!wall.IsBid && wall.Price < context.LastPrice) continue;
                    double distance = Math.Abs(context.LastPrice - wall.Price);
                    // The strict comparison keeps the first wall found when two are equally near.
                    if (distance <= reach && distance < nearest)
                    {
                        nearest = distance;
                        side = wall.IsBid ? 1 : -1;
                    }
                }
                // Side 0 means no wall qualified.
                if (side == 0) return new FluxResult { Kind = FluxDirection.Standard };

                // The inversion is applied after the nearest wall is chosen.
                if (Inverted) side = -side;
                return new FluxResult
                {
                    Kind = side > 0 ? FluxDirection.Compact : FluxDirection.Detailed,
                    Price = 1d,
                    Label = side > 0 ? Resources.TextResources.BcP() : Resources.TextResources.Bco()
                };
            }
        }

        /// <summary>
        /// The cluster rule. Walks the recent signals newest first and votes with the first one whose entry range
        /// holds the last price, widened by the tolerance.
        /// </summary>
        public sealed class ClusterSignal : FluxSignal
        {
            /// <summary>
            /// Compared against BarCount; 0 disables the filter.
            /// </summary>
            public int MinVolume;
            public bool InvertDirection;
            /// <summary>
            /// Ticks added on both ends of each signal's range; negative values act as 0.
            /// </summary>
            public int ToleranceMultiplier = 2;

            /// <summary>User-facing rule title.</summary>
            public string Name => Resources.TextResources.RI();

            /// <summary>
            /// Returns on the first match walking from the newest entry, so older signals are only
            /// used when newer ones miss.
            /// </summary>
            public FluxResult GetProfile(FluxContext context, FluxDirection direction)
            {
                if (context.Candles.Count == 0 || context.LastPrice <= 0d || context.TickSize <= 0d) return new FluxResult { Kind = FluxDirection.Standard };

                // For example, tick 0.25 and multiplier 2 give 0.5, so a signal spanning Entry 100
                // to Strength 101 accepts last prices 99.5 through 101.5.
                double tolerance = Math.Max(0, ToleranceMultiplier) * context.TickSize;
                for (int i = context.Candles.Count - 1; i >= 0; i--)
                {
                    SignalInfo signal = context.Candles[i];
                    if (signal.Direction == 0) continue;
                    if (MinVolume > 0 && signal.BarCount < MinVolume) continue;
                    // Skips the signal stamped with the context's own Timestamp.
                    if (signal.Time == context.Timestamp) continue;
                    // The range runs from Entry up to Strength. If Entry exceeds Strength by more
                    // than twice the tolerance, the signal can never match.
                    if (context.LastPrice < signal.Entry - tolerance || context.LastPrice > signal.Strength + tolerance) continue;

                    // Only the sign of Direction matters, because the kind is chosen by side > 0.
                    int side = InvertDirection ? -signal.Direction : signal.Direction;
                    return new FluxResult
                    {
                        Kind = side > 0 ? FluxDirection.Compact : FluxDirection.Detailed,
                        Price = 1d,
                        Label = side > 0 ? Resources.TextResources.BcQ() : Resources.TextResources.Bcp()
                    };
                }
                return new FluxResult { Kind = FluxDirection.Standard };
            }
        }

        /// <summary>
        /// The absorption rule. Walks the swing points newest first and votes against the first large enough swing
        /// whose gap stays inside the allowed width.
        /// </summary>
        public sealed class AbsorptionSignal : FluxSignal
        {
            public bool InvertSide;
            /// <summary>
            /// Compared against each swing's Maximum.
            /// </summary>
            public double MinSwingSize = 100d;
            /// <summary>
            /// Ticks of allowed gap; negative values act as 0.
            /// </summary>
            public int GapMultiplier = 1;

            /// <summary>User-facing rule title.</summary>
            public string Name => Resources.TextResources.Ri();

            /// <summary>
            /// Returns on the newest swing that passes all three filters.
            /// </summary>
            public FluxResult GetProfile(FluxContext context, FluxDirection direction)
            {
                if (context.TickSize <= 0d) return new FluxResult { Kind = FluxDirection.Standard };

                // The width is the multiplier in ticks plus TickSize scaled by
                // GenotypeSwingSizeCvLow.
                double maxGap = Math.Max(0, GapMultiplier) * context.TickSize + context.TickSize * GenotypeSwingSizeCvLow;
                for (int i = context.SwingPoints.Count - 1; i >= 0; i--)
                {
                    PowerTradeEvent swing = context.SwingPoints[i];
                    if (swing.Count == 0) continue;
                    if (swing.Maximum < MinSwingSize) continue;
                    // The gap is measured as Minimum minus Total.
                    if (swing.Minimum - swing.Total > maxGap) continue;

                    // By default the vote opposes the sign of Count; InvertSide votes with it. The
                    // label follows InvertSide rather than the resulting side.
                    int side = InvertSide ? swing.Count : -swing.Count;
                    return new FluxResult
                    {
                        Kind = side > 0 ? FluxDirection.Compact : FluxDirection.Detailed,
                        Price = 1d,
                        Label = InvertSide ? Resources.TextResources.BcR() : Resources.TextResources.Bcq()
                    };
                }
                return new FluxResult { Kind = FluxDirection.Standard };
            }
        }

        /// <summary>
        /// The reference price rule. Without a tolerance it follows the side of the reference the last price is on;
        /// with one it fades moves that stretch beyond the tolerance band.
        /// </summary>
        public sealed class ImbalanceSignal : FluxSignal
        {
            /// <summary>
            /// Multiplies AverageRange to form the band; zero or below selects follow mode.
            /// </summary>
            public double PercentTolerance;
            public bool InvertResult;

            /// <summary>User-facing rule title.</summary>
            public string Name => Resources.TextResources.RH();

            public FluxResult GetProfile(FluxContext context, FluxDirection direction)
            {
                // The reference level is taken from the context's Volume field.
                double reference = context.Volume;
                if (reference <= 0d || context.LastPrice <= 0d) return new FluxResult { Kind = FluxDirection.Standard };

                int side;
                string label;
                if (PercentTolerance <= 0d)
                {
                    side = context.LastPrice > reference ? 1 : context.LastPrice < reference ? -1 : 0;
                    label = side > 0 ? Resources.TextResources.BcS() : Resources.TextResources.Bcr();
                }
                else
                {
                    // For example, tolerance 0.5 and AverageRange 4 give band 2. With reference
                    // 100, last 102.5 gives -1 (fading the stretch up), 97.5 gives +1, and 101
                    // abstains.
                    double band = PercentTolerance * context.AverageRange;
                    if (context.LastPrice > reference + band) side = -1;
                    else if (context.LastPrice < reference - band) side = 1;
                    else side = 0;
                    // The label is picked before inversion, so it describes the uninverted side.
                    label = side > 0 ? Resources.TextResources.BcT() : Resources.TextResources.Bcs();
                }
                if (side == 0) return new FluxResult { Kind = FluxDirection.Standard };

                if (InvertResult) side = -side;
                return new FluxResult
                {
                    Kind = side > 0 ? FluxDirection.Compact : FluxDirection.Detailed,
                    Price = 1d,
                    Label = label
                };
            }
        }

        /// <summary>
        /// Adds nothing to LevelRecord.
        /// </summary>
        private sealed class SignalStateBase : LevelRecord
        {
        }

        private sealed class BigTradeRow
        {
            public DateTime Time;
            public double OpenPrice;
            public double HighPrice;
            public double LowPrice;
            public double ClosePrice;
            public int TickVolume;
            /// <summary>
            /// EMA and ATR start as NaN until assigned.
            /// </summary>
            public double EmaValue = double.NaN;
            public double AtrValue = double.NaN;
        }
        #endregion
    }
}
