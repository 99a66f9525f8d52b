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
    /// time defaults to DateTime.MinValue and hcf to null. Copying a Session copies its four
    /// buckets and its band and bias values along with it.
    /// </summary>
    internal struct Session
    {
        public int absoluteIndex,
            providerIndex;
        public DateTime time;
        public double open,
            high,
            low,
            close,
            volume;
        public VolumeBucket upperBand,
            hbw,
            lowerBand,
            hby;
        public SignalBand priceBinSignal;
        public SignalBias hca,
            hcb,
            hcc;
        public bool isSyntheticProfile;
        public CompositeLvn compositeLvn;
        public string hcf;
        public int hcg;
        public bool hch;
        public PriceBinFeatureProfile priceBinFeatures;
        public BandFeatureSet bandFeatures;

        // The bar as other stages name it: index, open, high, low, close, the upper and lower
        // bands, the synthetic-profile flag and the composite.
        public int AbsoluteIndex { get => absoluteIndex; set => absoluteIndex = value; }
        public DateTime BarIndex => time;
        public double Open => open;
        public double High => high;
        public double HighPrice => high;
        public double RangeHigh => high;
        public double Low => low;
        public double LowPrice => low;
        public double RangeLow => low;
        public double Close => close;
        public double ClosePrice => close;
        public double LastPrice => close;
        public VolumeBucket UpperBand => upperBand;
        public VolumeBucket LowerBand => lowerBand;
        public SignalBand PriceBinSignal => priceBinSignal;
        public bool IsSyntheticProfile => isSyntheticProfile;
        public CompositeLvn CompositeLvn => compositeLvn;
        public PriceBinFeatureProfile PriceBinFeatures => priceBinFeatures;
        public BandFeatureSet BandFeatures => bandFeatures;
        public BandFeatureSet Features => bandFeatures;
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
    /// MicroContext has the same type as PlanRecord.microContext, but each struct holds its own field.
    /// Setting one does not set the other.
    /// </summary>
    internal struct Workspace
    {
        public ScoreModulation ScoreModulation;
        public Dimensions ScoreBlend;
        public global::Indicator18.Indicator18.IndicatorSettingsState MicroContext;
        public ModulationResult MicrostructureModulation;
        public Notice TransitionGate;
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
