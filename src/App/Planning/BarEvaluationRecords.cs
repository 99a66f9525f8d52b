namespace App.Planning
{
    using System;
    using Model;

    internal struct Balance
    {
        public double A, a, B, b, C;
        public bool hbo,
            hbp;
        public double c, D;

        // The names the impulse seeding uses: body share, wick shares, band strengths and the
        // breaks beyond the previous bar.
        public double AcceptanceScore => a;
        public double UpperRejectionScore => b;
        public double LowerRejectionScore => C;
        public bool UpperConfirmed => hbo;
        public bool LowerConfirmed => hbp;
        public double UpperStrength => c;
        public double LowerStrength => D;
    }

    /// <summary>
    /// hbs defaults to DateTime.MinValue and hcf to null. Copying a Session copies its four
    /// buckets and its band and bias values along with it.
    /// </summary>
    internal struct Session
    {
        public int A,
            a;
        public DateTime hbs;
        public double hbt,
            hbu,
            B,
            b,
            C;
        public VolumeBucket hbv,
            hbw,
            hbx,
            hby;
        public SignalBand hbz;
        public SignalBias hca,
            hcb,
            hcc;
        public bool hcd;
        public CompositeLvn hce;
        public string hcf;
        public int hcg;
        public bool hch;
        public PriceBinFeatureProfile hci;
        public BandFeatureSet hcj;

        // The bar as other stages name it: index, open, high, low, close, the upper and lower
        // bands, the synthetic-profile flag and the composite.
        public int AbsoluteIndex { get => A; set => A = value; }
        public DateTime BarIndex => hbs;
        public double Open => hbt;
        public double High => hbu;
        public double HighPrice => hbu;
        public double RangeHigh => hbu;
        public double Low => B;
        public double LowPrice => B;
        public double RangeLow => B;
        public double Close => b;
        public double ClosePrice => b;
        public double LastPrice => b;
        public VolumeBucket UpperBand => hbv;
        public VolumeBucket LowerBand => hbx;
        public SignalBand PriceBinSignal => hbz;
        public bool IsSyntheticProfile => hcd;
        public CompositeLvn CompositeLvn => hce;
        public PriceBinFeatureProfile PriceBinFeatures => hci;
        public BandFeatureSet BandFeatures => hcj;
        public BandFeatureSet Features => hcj;
        public double ArmPrice, PreviousClosePrice;
        public bool IsPhaseTransitionWindow;
    }

    internal struct Vector
    {
        public double A, a, B, b, C, c;

        // Impulse seeds: bull, bear, rejection from the top and the bottom, absorption at the
        // bottom and the top.
        public double MigrationUp { get => A; set => A = value; }
        public double MigrationDown { get => a; set => a = value; }
        public double RejectUpTest { get => B; set => B = value; }
        public double RejectDownTest { get => b; set => b = value; }
        public double AbsorbUpTest { get => C; set => C = value; }
        public double AbsorbDownTest { get => c; set => c = value; }
        public double Bull => A;
        public double Bear => a;
    }

    /// <summary>
    /// hcw has the same type as PlanRecord.hbr, but each struct holds its own field.
    /// Setting one does not set the other.
    /// </summary>
    internal struct Workspace
    {
        public ScoreModulation A;
        public Dimensions hcv;
        public global::Indicator18.Indicator18.IndicatorSettingsState hcw;
        public ModulationResult hcx;
        public Notice hcy;
        public MtfDecision Mtf;
        public MtfDecision hcz => Mtf;
        public ModulationResult AnchorRetention, GroupMemory;
    }

    /// <summary>
    /// The text fields start as null and hdi as zero, so an unfilled ExportOptions has
    /// every flag false.
    /// </summary>
    internal struct ExportOptions
    {
        public bool A,
            a,
            B,
            b;
        public string hdg,
            hdh;
        public double hdi;
        public string hdj;
        public bool OpposingImpulseKilledAcceptance, SetupFamilyOverride, LegacyBlockingCohort, StructuralContradictionOverride;
        public string FailedBreakoutDirection, FailedAuctionDirection, Interaction;
    }
}
