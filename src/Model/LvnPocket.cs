/*
 * Defines the model's profile shapes (a pocket, a single node, a corridor of pockets) and the
 * record used when a pocket is picked from several profile sources. All are plain field holders.
 * The properties only give other names to the same fields, so writing Low, High or Center on a
 * pocket changes PriceLow, PriceHigh or CenterPrice. The three classes are shared by reference.
 * LvnSelectionCandidate is a struct, and copying it copies its pocket reference, not the pocket.
 */
namespace Model
{
    /// <summary>A low-volume pocket of a profile: its price range, kind and scores.</summary>
    internal sealed class LvnPocket
    {
        public double PriceLow, PriceHigh, CenterPrice, Score;
        public double A, a, BaseScore, C, c, Centroid;
        public double Confidence, Depth, EndPrice, GapTicks, Importance, PocPrice;
        public double PriceAnchor, ReferencePrice, StartPrice, WidthTicks;
        public PocketKind Kind, SourceCode, Tier, Type;
        public int LevelCount, Multiplier, NodeCount;
        public string PocketLogDetails, SourceTag, SourceToken;

        /// <summary>
        /// These setters store the value as given. Nothing checks that Low is at most High or that
        /// Center lies between them.
        /// </summary>
        public double Low { get => PriceLow; set => PriceLow = value; }
        public double High { get => PriceHigh; set => PriceHigh = value; }
        public double Center { get => CenterPrice; set => CenterPrice = value; }
        /// <summary>
        /// Strength can only be read and is Score itself.
        /// </summary>
        public double Strength => Score;
    }

    /// <summary>A single low-volume node of a profile.</summary>
    internal sealed class LvnLevel
    {
        public double PriceLow, PriceHigh, CenterPrice, Score;
        public double ArmPercentile, B, b, C, c, Depth;
        public double LegPercentile, NodeVortexStrength, PersistenceScore, PocPrice, PocReference, Rank;
        public double RunEnd, RunStart;
        public PocketKind Kind, Side, Tier;
        public string NodeDetails;
        public ProportionEstimate Proportion, ScoreEstimate;
        

        /// <summary>
        /// Unlike LvnPocket's aliases, these can only be read. Low and LowPrice both give PriceLow.
        /// </summary>
        public double Low => PriceLow;
        public double High => PriceHigh;
        public double LowPrice => PriceLow;
        public double HighPrice => PriceHigh;
        public double Price => CenterPrice;
        public double Strength => Score;
        /// <summary>
        /// ghf gives ScoreEstimate. Proportion has no alias.
        /// </summary>
        public ProportionEstimate ghf => ScoreEstimate;
    }

    /// <summary>A run of adjacent pockets.</summary>
    internal sealed class LvnCorridor
    {
        public double PriceLow, PriceHigh, CenterPrice;
        public double A, a, C, Centroid, Confidence, Importance;
        public double Score, WidthTicks;
        public string CorridorLogDetails, SourceTag;
        public int PocketCount;

        public double Low => PriceLow;
        public double High => PriceHigh;
    }

    /// <summary>A pocket offered by one profile source, with how well it fits the current price.</summary>
    internal struct LvnSelectionCandidate
    {
        /// <summary>
        /// In a default candidate, IsValid and HasPocket are false and the numbers are 0.
        /// </summary>
        public bool IsValid, IsContainedPocket, IsMatch, IsConsumed;
        public PositionState Profile;
        public LvnPocket SelectedPocket;
        public string SelectedSourceTag;
        public double SelectionScore, NearestDistanceTicks, SourceReliability, ClusterCandidateCount, Kde;

        public LvnPocket Pocket => SelectedPocket;
        /// <summary>
        /// HasPocket tests only the reference, so a candidate can hold a pocket and still have
        /// IsValid false or IsConsumed true.
        /// </summary>
        public bool HasPocket => SelectedPocket != null;
        public string SourceTag => SelectedSourceTag;
        public double Score => SelectionScore;
        public double DistanceTicks => NearestDistanceTicks;
        /// <summary>
        /// Confidence is SourceReliability, the source's value, not the pocket's own Confidence
        /// field.
        /// </summary>
        public double Confidence => SourceReliability;
    }
}
