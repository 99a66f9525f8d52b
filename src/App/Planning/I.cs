namespace App.Planning
{
    using Model;

    /// <summary>
    /// PlanState is a mutable struct, so each assignment or by-value argument copies every field. A
    /// change made to a copy never reaches the original, so pass it by ref wherever the callee must
    /// write back. With over a hundred doubles, each copy is also large.
    /// </summary>
    internal struct PlanState
    {
        /// <summary>
        /// In a default PlanState every number is zero, every flag is false and every string is
        /// null rather than empty. Readers of Text1 to Text8 must allow for null.
        /// </summary>
        public string Text1;

        public double Value1,
                         Value2,
                         Value3,
                         Value4,
                         Value5,
                         Value6,
                         Value7,
                         Value8,
                         Value9,
                         Value10,
                         Value11,
                         Value12,
                         Value13,
                         Value14,
                         Value15,
                         Value16,
                         Value17,
                         Value18;

        public int Number1,
                    Number2,
                    Number3,
                    Number4,
                    Number5;

        /// <summary>
        /// Phase, Failure, SurfaceMode, LiveBarMode and SessionMode start at the enum value 0 when
        /// the struct is created with default or new.
        /// </summary>
        public SignalPhase Phase;
        public bool Flag1,
                    Flag2,
                    Flag3,
                    Flag4;

        public string Text2;
        public FailureClass Failure;

        public string Text3;
        public bool Flag5;

        public double Value19;

        public int Number6,
                    Number7,
                    Number8;

        public string Text4;

        public int Number9,
                    Number10;

        public double Value20,
                         Value21,
                         Value22;

        public bool Flag6,
                    Flag7,
                    Flag8,
                    Flag9,
                    Flag10;

        public double Value23,
                         Value24;

        public bool Flag11;

        public double Value25,
                         Value26,
                         Value27,
                         Value28,
                         Value29,
                         Value30,
                         Value31,
                         Value32,
                         Value33;

        public bool Flag12;

        public double Value34,
                         Value35,
                         Value36,
                         Value37,
                         Value38,
                         Value39,
                         Value40,
                         Value41;

        public string Text5;
        public bool Flag13;
        public string Text6;
        public IndicatorSurfaceMode SurfaceMode;
        public string Text7;
        public LiveBarHandlingMode LiveBarMode;
        public string Text8;
        public bool Flag14,
                    Flag15,
                    Flag16;

        public int Number11;
        public bool Flag17,
                    Flag18;

        public double Value42,
                         Value43;

        public bool Flag19;

        public double Value44;

        public int Number12,
                    Number13,
                    Number14;

        public double Value45;

        public int Number15;

        public double Value46;

        public int Number16,
                    Number17;
        public bool Flag20;
        public int Number18,
                    Number19,
                    Number20;

        public CompositeSessionMode SessionMode;
        public int Number21,
                    Number22,
                    Number23,
                    Number24;

        public double Value47,
                         Value48,
                         Value49;

        public int Number25;
        public bool Flag21,
                    Flag22;

        public double Value50;
        public bool Flag23;

        public double Value51,
                         Value52;
        public bool Flag24;

        public double Value53,
                         Value54,
                         Value55,
                         Value56,
                         Value57,
                         Value58,
                         Value59;

        public bool Flag25;

        public double Value60,
                         Value61;

        public int Number26,
                    Number27;

        public double Value62;

        public int Number28;

        public double Value63;
        public bool Flag26;

        public double Value64;

        public int Number29,
                    Number30;

        public double Value65;
        public bool Flag27;
        public bool Flag28;

        public int Number31,
                    Number32;
        public bool Flag29;
        public int Number33;

        public double Value66;
        public int Number34;

        public bool Flag30;

        public double Value67;

        public int Number35;
        public bool Flag31;

        public double Value68;

        public int Number36;

        public double Value69,
                         Value70,
                         Value71,
                         Value72;
        public bool Flag32,
                    Flag33;

        public double Value73,
                         Value74,
                         Value75,
                         Value76,
                         Value77;

        public bool Flag34;

        public int Number37,
                    Number38;

        public double Value78,
                         Value79;
        public bool Flag35;
        public int Number39,
                    Number40,
                    Number41,
                    Number42,
                    Number43,
                    Number44;
        public bool Flag36,
                    Flag37;

        public int Number45;

        public double Value80,
                         Value81;
        public bool Flag38;

        public int Number46;

        public double Value82,
                         Value83,
                         Value84;
        public bool Flag39;

        public int Number47;

        public double Value85,
                         Value86;
        public bool Flag40;
        public int Number48,
                    Number49;
        public bool Flag41,
                    Flag42;
        public int Number50,
                    Number51,
                    Number52,
                    Number53,
                    Number54,
                    Number55,
                    Number56;

        public double Value87;
        public bool Flag43,
                    Flag44,
                    Flag45,
                    Flag46,
                    Flag47;

        public int Number57;

        public double Value88;

        public int Number58,
                    Number59;
        public bool Flag48,
                    Flag49;

        public double Value89;
        public bool Flag50;
        public double Value90,
                         Value91;
        public bool Flag51,
                    Flag52,
                    Flag53;

        public double Value92,
                         Value93,
                         Value94,
                         Value95,
                         Value96,
                         Value97,
                         Value98,
                         Value99,
                         Value100,
                         Value101,
                         Value102,
                         Value103;
        public bool Flag54,
                    Flag55;

        public int Number60,
                    Number61;
        public bool Flag56;
        public double Value104;
        public int Number62,
                    Number63;
        public double Value105;
        public bool Flag57;
        public double Value106,
                         Value107;

        public int Number64,
                    Number65,
                    Number66;
    }
    /// <summary>
    /// Session and Balance are structs, so storing them here copies them. Later changes to the
    /// source values do not show up in this record.
    /// </summary>
    internal struct PlanRecord
    {
        public Session Session;
        public Balance Balance;
        public global::Indicator18.Indicator18.IndicatorSettingsState Settings;
    }
    /// <summary>
    /// Transform is nested by value, so copying a Segment copies its transform too. Regime and
    /// SecondRegime are separate fields with no link between them.
    /// </summary>
    internal struct Segment
    {
        public MarketRegime Regime;
        public Transform Transform;

        public double Value1,
                         Value2;

        public SignalBias Bias;
        public MarketRegime SecondRegime;
        public SignalStrength Strength;

        public double Value3,
                         Value4;

        public int Number1,
                    Number2;
        public SignalBand Band;

        public double Value5,
                         Value6;
    }

    /// <summary>
    /// Offsets here is an independent copy. Nothing in this struct keeps it equal to the Offsets
    /// held by a Route or an Assignment.
    /// </summary>
    internal struct RouteInfo
    {
        public Offsets Offsets;
        public ReferenceClusterCondition Condition;
        public Assignment Assignment;
        public TransitionInfo Transition;
    }
    /// <summary>
    /// Text defaults to null and Flag to false until set.
    /// </summary>
    internal struct Route
    {
        public ProfileStats Stats;
        public Offsets Offsets;
        public ReferenceClusterCondition Condition;
        public FailureClass Failure;
        public string Text;
        public bool Flag;
    }
    /// <summary>
    /// Every member is stored inline, so copying a Document duplicates Segment, RouteInfo, Route,
    /// Workspace and the other nested records. Edits to one copy stay local.
    /// </summary>
    internal struct Document
    {
        public Session Session;
        public Vector Vector;
        public string Text;
        public Segment Segment;
        public RouteInfo RouteInfo;
        public Workspace Workspace;
        public Route Route;
        public ExportOptions Options;
    }
}
