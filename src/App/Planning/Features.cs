namespace App.Planning
{
    using Model;

    /// <summary>
    /// Volume bands of a bar's price-bin profile: valid (A), the high and low extremes (gja, a), the
    /// bins around the close, the POC and the valley (gjb, b, C) and a text (gjc).
    /// </summary>
    internal struct BandFeatureSet
    {
        public bool A;
        public VolumeBucket gja, a, gjb, b, C;
        public string gjc;
        public bool IsValid => A;
        public VolumeBucket UpperBand, MiddleBand, LowerBand, ValueBand;
        public Wall UpperWall, LowerWall, CenterWall, EdgeWall, PeakWall;
        public double TradeSignedDelta;

        internal struct Wall
        {
            public double Strength;
        }
    }

    /// <summary>
    /// Price-bin features of a bar: structure band (gis), dominant side (git), bull and bear scores
    /// (giu, giv), top and bottom delta shares (B, b), POC-window shares (C, c), delta imbalance
    /// (D), the largest delta share (d) and the micro imbalance (E).
    /// </summary>
    internal struct PriceBinFeatureProfile
    {
        public bool gir, a;
        public SignalBand gis;
        public SignalBias git;
        public double giu, giv, B, b, C, c, D, d, E;
        public string giw;
        public bool IsValid => gir;
        public bool IsSynthetic => a;
        public SignalBand AcceptanceSignal => gis;
        public SignalBias InitiativeBias => git;
        public double UpperPurity => giu;
        public double LowerPurity => giv;
        public double MaxDelta => B;
        public double MinDelta => b;
        public double Imbalance => D;
        public double Cvd, Quality, RejectionStrength, WallStrength;
    }

    /// <summary>
    /// Microstructure modulation of a score: g is the multiplier and gkf the modulated score.
    /// </summary>
    internal struct ModulationResult
    {
        public double a, B, b, C, c, D, d, E, e, F, G, g, h, I, i, J, j, gkf;
        public double Multiplier { get => g; set => g = value; }
        public double OutputScore { get => gkf; set => gkf = value; }
        public double InputScore, AbsorptionBonus, Failure, Velocity, Confidence, Phase, Hazard, Transition, Reversal, Mode, Structure;
        public double EodTrust, EodEffectiveWeight, Cluster, OrderVane, OfiFlag, Pivot, Roughness, Mass;
        public string Telemetry;
    }

    internal struct ScoreModulation
    {
        public double A, a, B, b, C, c, D;
        public string gkc;
    }

    /// <summary>
    /// Profile edge means for the bull, bear and neutral sides (A, a, B) with their counts, the
    /// quality tag and a text.
    /// </summary>
    internal struct ProfileStats
    {
        public double A, a, B;
        public int gjj, gjk;
        public bool gjl;
        public string gjm, gjn;
        public double Poc, Vah, Val;
        public int MemberBandCount, SyntheticBandCount;
        public bool IsSyntheticProfile;
        public string ProfileQualityTag, DebugText;
    }

    /// <summary>
    /// Failure reference channels (A, a, B), the bull and bear gaps (b, C), their maximum (c) and
    /// difference (D), the role (gjp) and a text (gjq).
    /// </summary>
    internal struct ReferenceClusterCondition
    {
        public double A, a, B, b, C, c, D;
        public string gjp, gjq;
        public double AcceptScore, FailScore, Confidence, RegLite;
        public string DominantPattern;
    }

    internal struct TransitionInfo
    {
        public string A, a;
        public double gjy;
        public string Label;
    }
}
