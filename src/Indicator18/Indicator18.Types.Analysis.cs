/*
 * Declares the nested data types that the Indicator18 partial class passes between its analysis,
 * signal and drawing stages, plus an empty marker class in the Contracts namespace. The types
 * include result structs, grade and mode enums, and delegate signatures. IndicatorSettingsState
 * gathers one field per analysis stage and exposes read-only alias properties over those fields,
 * so several names can read the same storage. The aliases hold no state of their own, so writing a
 * field changes every name that reads it. Many enums put a None-style member at 0, so a zeroed
 * struct starts in its neutral case.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using TradingPlatform.BusinessLayer;

namespace Contracts
{public sealed class EmptyMarker
{
/// <summary>
/// The constructor does nothing and the class holds no fields.
/// </summary>
public EmptyMarker()
{
}
}
}

namespace Indicator18
{public sealed partial class Indicator18 : Indicator, IVolumeAnalysisIndicator, global::Contracts.IIndicatorHost
{
/// <summary>
/// One level per session with a filled flag; in a default entry IsFilled is false and SessionDate
/// is DateTime.MinValue.
/// </summary>
private struct NakedPocEntry
{
public double Price;
public DateTime SessionDate;
public bool IsFilled;
}
/// <summary>
/// Three prices per session, all 0.0 in a default entry.
/// </summary>
private struct SessionPocVaEntry
{
public DateTime SessionDate;
public double Poc;
public double Vah;
public double Val;
}
internal struct IndicatorSettingsState
{
/// <summary>
/// A (ready) and a (counter signal) are false in a default instance, so a zeroed state reads as not ready.
/// </summary>
public bool A;
/// <summary>
/// IsLong reads this field, so a default instance does not read as long.
/// </summary>
public bool a;
public Indicator18.AbsorptionEvent cdp;
/// <summary>
/// Both Exhaustion and Regime return this one field, so the two names can never disagree.
/// </summary>
public Indicator18.RegimeState cdq;
/// <summary>
/// Vpin returns the whole struct, while CurrentVPIN returns only its Center member.
/// </summary>
public Indicator18.VpinResult cdr;
public Indicator18.ProfileRowInfo cds;
public Indicator18.MarkerInfo2 cdt;
public Indicator18.LvnProximityResult cdu;
public Indicator18.TradeContext cdv;
public Indicator18.SignalState cdw;
public Indicator18.ExitState cdx;
public Indicator18.EntropyResult cdy;
/// <summary>
/// PhaseTransition turns isPhaseTransition into 1.0 when true and 0.0 when false.
/// </summary>
public Indicator18.AlertFlags cdz;
public Indicator18.DualModeResult cea;
public Indicator18.CellStatistics ceb;
public Indicator18.ImpactResult cec;
/// <summary>
/// LiquidityCascadeResult is a class, so this field is null in a default instance and Cascade then
/// returns null.
/// </summary>
public Indicator18.LiquidityCascadeResult ced;
public Indicator18.MetaManagementResult cee;
// Written by BuildMicroModulationContext.
public double B, b, C, c, D, d, E, e, F, f, g, H, h, I, i, J, j, K, k, L, l, M, m, N, n, O, o, P, p, Q, q, R, r, S, s, T, t, U, u, V, v, W, w, X, x, Y, y, Z, z, aA, aa, aB, ab, aC, ac, aD, ad, aE, ae, aF, af, aG, ag, aH, ah, cef, ceg, cej;
/// <summary>
/// MetaorderStatus reads ces, and MetaorderIsLargeMeta reads the bool cet on the next line.
/// </summary>
public int ceh, cei, cek, cel, cem, cen, ceo, cep, ceq, ces, cev, cew, cey;
public bool cer, cet, ceu, cex;
// Iceberg pattern (DetectIcebergPattern) and the risk inputs read by the bar pipeline.
public int icebergDetected, icebergSide, DynamicDailyLossLimit, SlippageEstimateTicks, OFISampleCount;
public double icebergConfidence, icebergSizeTotal;
// Modulation and log inputs that nothing computes yet; they stay at their neutral zero.
public double AcceptanceRate, AlgorithmicEntropy, AlternativeSide, ArrivalRatio, BaselineRate, BigTradeBias, BookResilience, Burstiness, Cooccurrence, DecayRate, DepthLevels, DirectionalDistance, Elasticity, FlowBias, FragilityRatio, GrindMomentum, ImpactScore, LaunderingCount, MedianInterval, ModeScale, PermutationConfidence, PermutationEntropy, PilotBias, ReversalSide, SpectralRho, TrustBias, TsallisMean, VetoScore, FinalScore, MicrostructureScore, SignedQuoteScore, OFIForwardScore, OFIBackwardScore;
public bool AlternativeConfirmed, PromotedPath, VolatilitySurprise, ImpactReady;
public Indicator18.MicroReading BuyPressure, SellPressure;
public Indicator18.EodTrustInfo EodTrust;
public Indicator18.MicroReading HazardState;
public Indicator18.PromotionInfo Promotion;
// The names the modulation, the log and the bar pipeline read.
public bool IsActive => A; public bool IsAvailable => A; public bool MicrostructureReady => A; public bool IsLong => a;
public Indicator18.AbsorptionEvent Absorption => cdp; public Indicator18.RegimeState Exhaustion => cdq; public Indicator18.RegimeState Regime => cdq;
public Indicator18.VpinResult Vpin => cdr; public Indicator18.ProfileRowInfo Bocpd => cds; public Indicator18.MarkerInfo2 Marker => cdt;
public Indicator18.TradeContext TradeContext => cdv; public Indicator18.SignalState Signal => cdw; public Indicator18.ExitState Exit => cdx;
public Indicator18.EntropyResult Entropy => cdy; public Indicator18.LiquidityCascadeResult Cascade => ced;
/// <summary>
/// Upper and lower case letters are separate fields: Hurst reads Q, not q, Omega reads n and Lambda
/// reads p.
/// </summary>
public double Hurst => Q; public double Omega => n; public double Lambda => p; public double VpinCeiling => aF; public double CurrentVPIN => cdr.Center;
public int MetaorderStatus => ces; public bool MetaorderIsLargeMeta => cet; public double PhaseTransition => cdz.isPhaseTransition ? 1.0 : 0.0;
}
/// <summary>
/// A method bound to this delegate must assign all four out buckets on every return path, including
/// when it returns false.
/// </summary>
private delegate bool IDomReader(VolumeAnalysisData data, double value1, double value2, double value3, global::App.Planning.PlanState state, out global::App.Planning.VolumeBucket bucket1, out global::App.Planning.VolumeBucket bucket2, out global::App.Planning.VolumeBucket bucket3, out global::App.Planning.VolumeBucket bucket4);
private delegate bool IDomSnapshot(global::App.Planning.IndicatorInstance instance, List<global::App.Planning.Timing> timings, global::App.Planning.PlanState state, bool flag, string text);
private delegate global::App.Planning.Balance IDomWriter(global::App.Planning.Session session, global::App.Planning.PlanState state, double value1, double value2);
/// <summary>
/// Returns a count from the plan state, a session boundary and two integers.
/// </summary>
private delegate int CountCalculator(global::App.Planning.PlanState state, global::Model.SessionBoundaryInfo boundary, int value1, int value2);
private delegate global::Model.CompositeLvn SideResolver(global::App.Planning.Session session, global::App.Planning.PlanState state);
private delegate string LabelFormatter(global::App.Planning.PlanState state, string text, global::Model.SessionBoundaryInfo boundary);
/// <summary>
/// None is 0 and is the value of default(PriceMode).
/// </summary>
internal enum PriceMode
{
None,
Type1,
Type2,
Type3
}
/// <summary>
/// None2 is 0, so a zeroed field of this type reads None2 rather than Held.
/// </summary>
internal enum AbsorptionFailureResult
{
None2,
Held,
Failed,
Expired
}
/// <summary>
/// None is 0, so a zeroed RowLabelInfo.Grade reads None.
/// </summary>
internal enum DisplayMode
{
None,
GradeA,
GradeB,
GradeC
}
internal struct BarStatistics
{
public double Total;
public double AbsorptionPoints;
public double AbsorptionSidePoints;
public double PriceActionPoints;
public double MtfPoints;
public double CounterPoints;
public double ActiveLevelPoints;
public string cScoreExplanation;
}
internal struct DualModeResult
{
/// <summary>
/// LabelMode.Inactive is 0, so a default DualModeResult reads Inactive with both scores at 0.0.
/// </summary>
public Indicator18.LabelMode Mode;
public double tScore;
public double cScore;
public Indicator18.RowLabelInfo tf;
public double SizeMultiplier;
public string summary;
}
/// <summary>
/// LargeUp is 0 and is the default value.
/// </summary>
internal enum ClusterMode
{
LargeUp,
SmallUp,
SmallDown,
LargeDown
}
/// <summary>
/// The bool flags are false and signalCount is 0 in a default instance, so PhaseTransition reads
/// 0.0.
/// </summary>
internal struct AlertFlags
{
public bool whaleFragmentation;
public bool causeTraceDivergence;
public bool bookShapeChanged;
public bool flowConcentrationChanged;
public int signalCount;
public bool isPhaseTransition;
public string summary;
}
internal struct MarkerInfo2
{
public double Quality;
public string Session;
public bool IsBlocked;
public string Summary;
}
/// <summary>
/// Neutral is 0 and is the default value.
/// </summary>
internal enum HmmRegime
{
Neutral,
Normal,
Stress,
Crisis
}
internal struct CascadeInput
{
public double AbsorptionRatio;
public bool IsAbsorbing;
public bool IsDepleted;
public string Description;
}
/// <summary>
/// None2 is 0. LiquidityCascadeResult.IsActive is true for Elevated, Warning or Critical, and
/// IsSevere is true only for Critical.
/// </summary>
internal enum CascadeLevel
{
None2,
Elevated,
Warning,
Critical
}
internal enum LifecycleAction
{
/// <summary>
/// Continue is 0, so a zeroed LifecycleResult.StrategicState reads Continue.
/// </summary>
Continue,
ReduceSize,
Halt
}
internal struct AtrRegimeResult
{
public double ThresholdScaleFactor;
public double SizeAdjustment;
public double AtrRatio;
public bool AtrCvHigh;
public bool IsHighVolatility;
public bool IsLowVolatility;
public string Description;
}
internal struct MetaManagementResult
{
public Indicator18.LifecycleResult Lifecycle;
public Indicator18.AtrRegimeResult AtrRegime;
public Indicator18.ProfileTextInfo TfResonance;
public double CombinedSizeAdjustment;
public string Description;
}
/// <summary>
/// Aggressor is an int rather than an enum, so the side code is compared as a number.
/// </summary>
private struct MultiImbalanceTrade
{
public DateTime Time;
public double Volume;
public int Aggressor;
}
/// <summary>
/// None is 0 in both FuelKind and DeathKind, so zeroed fields of either type read None.
/// </summary>
internal enum FuelKind
{
None,
Consumption,
Engagement,
Competition
}
internal enum DeathKind
{
None,
GapFailure,
Confluence,
FuelFade,
DeepPullback,
PushShrink
}
/// <summary>
/// IsImpulse is false in a default leg, so a zeroed leg reads as not an impulse.
/// </summary>
internal struct SwingLeg
{
public double StartPrice;
public double EndPrice;
public double PriceChange;
public int TickCount;
public double Volume;
public double Gap;
public bool IsImpulse;
}
internal enum AbsorptionSide
{
/// <summary>
/// The values 1 and 2 have no name. The order Strong (5) &gt; Moderate (4) &gt; Weak (3) &gt; None2
/// (0) lets a numeric comparison rank strength.
/// </summary>
None2 = 0,
C = 3,
B = 4,
A = 5,
/// <summary>
/// Weak and fusion are the same value as C, so Enum.ToString may return any of those names for 3.
/// </summary>
Weak = C,
Moderate = B,
Strong = A,
fusion = C
}
/// <summary>
/// None is 0, so a zeroed ModeInput.PriceActionLevel reads None.
/// </summary>
internal enum FillMode
{
/// <summary>
/// none is the same value as None (0) and fusion the same value as A (1), so either name can appear
/// when such a value is printed.
/// </summary>
None,
A,
B,
C,
D,
none = None,
fusion = A
}
/// <summary>
/// Every number is 0.0 or 0 and both flags are false in a default instance, and Bocpd returns this
/// struct whole.
/// </summary>
internal struct ProfileRowInfo
{
public double CpProb;
public int RunLengthMapIndex;
public double ChangePointProb;
public double RunLengthEstimate;
public double SegmentMeanVpin;
public double CpProbPrimary;
public double CpProbFast;
public double Value7;
public bool FastScaleReady;
public bool HighRisk;
public string Description;
}
/// <summary>
/// Inactive is 0, so a zeroed Mode reads Inactive.
/// </summary>
internal enum LabelMode
{
Inactive,
Transition,
Trend,
Counter,
Dual
}
internal struct RowStatistics
{
public double Total;
public double MtfPoints;
public double StructurePoints;
public double SidePoints;
public double MomentumPoints;
public double LevelPricePoints;
public double LevelWeightPoints;
public double ActivePenalty;
public string tScoreExplanation;
}
internal struct RowLabelInfo
{
public Indicator18.DisplayMode Grade;
public double score;
public double MtfPoints;
public double AbsorptionPoints;
public double AbsorptionSidePoints;
public double PriceActionPoints;
public bool cannotConfirm;
public string tfExplanation;
}
/// <summary>
/// Side and Absorption use different enums whose grade numbers do not line up, so they are never
/// cast into one another.
/// </summary>
internal struct ModeInput
{
public int MtfBias;
public bool HasStructure;
public Indicator18.PriceSide Side;
public bool HasMomentum;
public Indicator18.PriceLevelState Level;
public Indicator18.AbsorptionSide Absorption;
public Indicator18.FillMode PriceActionLevel;
public bool HasPriceActionConfirm;
public bool HasAbsorptionConfirm;
public bool HasCounterSignal;
public bool HasStrongAbsorption;
public bool HasModerateAbsorption;
public bool HasWeakAbsorption;
public double maxT;
public double maxC;
public double activeThreshold;
}
internal struct EntropyResult
{
public double Value;
public double Delta;
public bool IsOrdered;
public bool IsChaotic;
public bool IsNeutral;
public double Value3;
public string Summary;
}
internal struct LvnProximityResult
{
public double Score;
public int LvnHits;
public int HvnHits;
public int VaEdgeHits;
public double DeepFlowBias;
public string Summary;
}
internal struct ImpactResult
{
public double Sigma;
public double MetaorderSize;
public double DailyVolume;
public double ImpactBps;
public string Summary;
}
internal struct CellStatistics
{
public double TargetPrice;
public double SecondTargetPrice;
public double StopPrice;
public double StopTicks;
public double TargetTicks;
public string Description;
}
/// <summary>
/// As a reference type, copies of a holding struct share one instance, so a change through one copy
/// is seen by all.
/// </summary>
internal sealed class LiquidityCascadeResult
{
/// <summary>
/// A new instance has Level None2, so IsActive and IsSevere both start false.
/// </summary>
public Indicator18.CascadeLevel Level;
public bool IsActive => Level != Indicator18.CascadeLevel.None2;
public bool IsSevere => Level == Indicator18.CascadeLevel.Critical;
public double AbsorptionStrength;
public double VpinValue;
public bool HasAbsorptionSignal;
public bool HasVpinSignal;
public bool HasLatentLiquiditySignal;
public double PenaltyMultiplier;
public string Description;
}
internal struct LifecycleResult
{
public Indicator18.LifecycleAction StrategicState;
public double RecentWinRate;
public double RecentAvgProfit;
public double RecentAvgLoss;
public double RecentProfitFactor;
public int DegradeScore;
public bool WinRateDeclining;
public bool AvgProfitDeclining;
public bool AvgLossIncreasing;
public bool ProfitFactorDecaying;
public int ConsecutiveStopCount;
public double SizeMultiplier;
public string Description;
}
internal struct ProfileTextInfo
{
public double ResonanceCoefficient;
public double ResonanceScore;
public string Description;
}
/// <summary>
/// The values run from Default = 0 to Custom = 6 in declaration order. A zeroed ColorInfo.Genotype
/// reads Default.
/// </summary>
internal enum ColorMode
{
None,
Choppy,
Accelerating,
Erratic,
Steady,
Regular,
Mixed
}
/// <summary>
/// PriceSide.GradeA is 1 and PriceSide.GradeB is 2, but AbsorptionSide.C is 3 and AbsorptionSide.B is
/// 4. A plain integer cast between the two enums does not map grade to grade.
/// </summary>
internal enum PriceSide
{
/// <summary>
/// Aligned is GradeA (1) and Partial is GradeB (2), so those names share values with the grades.
/// </summary>
None,
GradeA,
GradeB,
GradeC,
Aligned = GradeA,
Partial = GradeB
}
/// <summary>
/// BreathingKind.Partial is 3 here, while PriceSide.Partial is 2, so the two Partial members are
/// unrelated.
/// </summary>
internal enum BreathingKind
{
None,
Expanding,
Contracting,
Partial
}
internal struct ColorInfo
{
public Indicator18.ColorMode Genotype;
public double SwingSizeCv;
public double SizeTrend;
public double RetestTrend;
public double ImpulseTickRatio;
public double ReversalRate;
public double Confidence;
public string Summary;
}
private struct AbsorptionStackZone
{
public bool A;
public double dqb;
public double a;
public double B;
public int dqc;
public long dqd;
public long dqe;
public long dqf;
}
/// <summary>
/// Public and field-only, so a default snapshot has price 0.0, size 0.0, age 0.0 and IsBid false.
/// </summary>
public struct FluxWallSnapshot
{
public double Price;
public bool IsBid;
public double Size;
public double AgeSec;
}
internal struct FloatBounds
{
public float qtyR;
public float pxR;
public float pxTickRel;
public float arrTickRel;
public float cntR;
public float arrR;
public int dur;
}
/// <summary>
/// The eight members run from A = 0 to d = 7, and upper and lower case names are different values.
/// </summary>
private enum ChartPartMode
{
A,
a,
B,
b,
C,
c,
D,
d
}
/// <summary>
/// FadedAgoSec and IsBreakout are kept alongside the original size of a wall that is no longer
/// present.
/// </summary>
public struct PulledWallSnapshot
{
public double Price;
public bool IsBid;
public double OrigSize;
public double FadedAgoSec;
public bool IsBreakout;
}
private struct RangeProfileSettings
{
public int SourceFlags;
public int a;
public int OverlayFlags;
public int b;
/// <summary>
/// VaPercent, ValueAreaPct, VaPct and KeyWidth all read C, and only VaPercent can write it.
/// </summary>
public int C;
/// <summary>
/// RowTicks, PriceStepTicks, Step and SwingLegReach all return this one field.
/// </summary>
public int c;
public bool dxi;
public bool dxj;
/// <summary>
/// ShowVwap, ModeFlag and DeltaMulti all read dxk, so they switch on and off together.
/// </summary>
public bool dxk;
public Color dxl;
public Color dxm;
public bool dxn;
public bool dxo;
public bool dxp;
public int D;
/// <summary>
/// SwingLegLength and BuyTh both return d, while D, E and e have no alias.
/// </summary>
public int d;
public int E;
public int e;
// Other names the callers use: right source/overlays, value area %, price step, value area/POC/VWAP shown, POC/VWAP colour, tape step.
public int SecondarySource => a; public int SecondaryFlags => b;
/// <summary>
/// Because the struct is a value type, setting VaPercent on a copy leaves the original settings
/// unchanged.
/// </summary>
public int VaPercent { get => C; set => C = value; } public int ValueAreaPct => C; public int VaPct => C; public int KeyWidth => C;
public int RowTicks => c; public int PriceStepTicks => c; public int Step => c; public int SwingLegReach => c;
public bool KeyPathMode => dxi; public bool BorderMulti => dxj; public bool ShowVwap => dxk; public bool ModeFlag => dxk; public bool DeltaMulti => dxk;
public Color BorderColor => dxl; public Color DeltaColor => dxm; public int SwingLegLength => d; public int BuyTh => d;
}
private struct BoolPair
{
public bool Bull;
public bool Bear;
}
private struct BarVolumeEntry
{
public double A;
public int cdd;
}
/// <summary>
/// Holds float rectangles for the body and the wick next to integer pixel coordinates for the wick
/// column.
/// </summary>
private struct CoverPatch
{
public RectangleF BodyRect;
public RectangleF Wick;
public int WickColX;
public int WickTop;
public int WickBot;
public bool HasWickCol;
public float ChartX;
public float BaseH;
}
/// <summary>
/// tick, changePriority and firstT are longs, and side is an int code rather than an enum.
/// </summary>
internal struct TimeVolumeState
{
public long tick;
public int side;
public double size;
public long changePriority;
public long firstT;
}
internal struct TapeEntry
{
public long A;
public long a;
public int cqc;
public double cqd;
public int cqe;
}
/// <summary>
/// A default Palette holds fifteen Color.Empty values and dac false. Color.Empty is not the same
/// value as Color.Transparent.
/// </summary>
private struct Palette
{
public Color A;
public Color a;
public Color B;
public Color b;
public Color C;
public Color c;
public Color D;
public Color d;
public Color E;
public Color e;
public Color F;
public Color f;
public Color G;
public Color g;
public Color H;
/// <summary>
/// No alias property reads dac or the slots F, f and G, so painters reach them only by field name.
/// </summary>
public bool dac;
// The names the DOM window painters read, over the theme slots above.
public Color Background => A; public Color Ground => A; public Color Panel => a; public Color Surface => a;
public Color Border => B; public Color Text => b; public Color TextPrimary => b; public Color TextBright => b; public Color labelColor => b;
public Color TextSecondary => C; public Color Label => C; public Color TextMuted => c; public Color Soft => c;
public Color Accent => D; public Color Highlight => d; public Color highlightColor => d; public Color chipColor => E;
/// <summary>
/// sliceColor falls back to c while e is Color.Empty. In a default palette both are empty, so it
/// yields Color.Empty.
/// </summary>
public Color sliceColor => e.IsEmpty ? c : e; public Color dwellColor => H;
}
internal struct LevelSnapshot2
{
public double Price;
public double BuyVolume;
public double SellVolume;
public double OtherVolume;
/// <summary>
/// The sum is computed on each read, so buy 10, sell 5 and other 2 give 17 with nothing stored.
/// </summary>
public double Volume => BuyVolume + SellVolume + OtherVolume;
}
/// <summary>
/// Returns nothing, so its only results are the four out buckets, which every bound method must
/// assign.
/// </summary>
private delegate void IDomBuffer(global::App.Planning.PlanState state, double value1, double value2, double value3, double value4, double value5, out global::App.Planning.VolumeBucket bucket1, out global::App.Planning.VolumeBucket bucket2, out global::App.Planning.VolumeBucket bucket3, out global::App.Planning.VolumeBucket bucket4);
private delegate void IDomState(global::App.Planning.PlanRecord record, global::App.Planning.PlanState state, global::App.Planning.Transform transform, global::App.Planning.IndicatorInputs inputs, global::App.Planning.MtfDecision decision, bool flag, out global::App.Planning.IndicatorState result, out global::App.Planning.Transform nextTransform);
private delegate bool CountHandler(global::App.Planning.PlanState state, global::Model.SessionBoundaryInfo boundary, int value);
private delegate void ResetHandler(global::App.Planning.PlanState state);
/// <summary>
/// Looks up a session boundary by name.
/// </summary>
private delegate global::Model.SessionBoundaryInfo NameProvider(string name);
}
}
