using System;
using System.Collections.Generic;
using System.Drawing;
using TradingPlatform.BusinessLayer;

namespace Contracts
{public sealed class EmptyMarker
{
public EmptyMarker()
{
}
}
}

namespace Indicator18
{public sealed partial class Indicator18 : Indicator, IVolumeAnalysisIndicator, global::Contracts.IIndicatorHost
{
/// <summary>
/// In a default entry Time is DateTime.MinValue, Price is 0 and IsFilled is false.
/// </summary>
private struct NakedPocEntry
{
public double Price;
public DateTime Time;
public bool IsFilled;
}
private struct SessionPocVaEntry
{
public DateTime Time;
public double Poc;
public double ValueAreaHigh;
public double ValueAreaLow;
}
/// <summary>
/// This is a value type that nests many other structs, so every assignment or by-value argument
/// copies all of it. Changing a copy leaves the original as it was.
/// </summary>
internal struct IndicatorSettingsState
{
/// <summary>
/// Both flags are false in a default instance, so a zeroed state reads as neither ready nor valid.
/// </summary>
public bool IsReady;
public bool IsValid;
public Indicator18.AbsorptionEvent Absorption;
public Indicator18.RegimeState Regime;
public Indicator18.VpinResult Vpin;
public Indicator18.ProfileRowInfo ProfileRow;
public Indicator18.MarkerInfo2 Marker;
public Indicator18.LvnProximityResult LvnProximity;
public Indicator18.TradeContext Trade;
public Indicator18.SignalState Signal;
public Indicator18.ExitState Exit;
public Indicator18.EntropyResult Entropy;
public Indicator18.AlertFlags Alerts;
public Indicator18.DualModeResult DualMode;
public Indicator18.CellStatistics Cells;
public Indicator18.ImpactResult Impact;
public Indicator18.LiquidityCascadeResult Cascade;
public Indicator18.MetaManagementResult MetaManagement;
public double Value1;
public double Value2;
public double Value3;
public double Value4;
public double Value5;
public double Value6;
public double Value7;
public double Value8;
public int Count1;
public double Value9;
public int Count2;
public double Value10;
public double Value11;
public double Value12;
public double Value13;
public double Value14;
public double Value15;
public double Value16;
public double Value17;
public int Count3;
public double Value18;
public int Count4;
public double Value19;
public double Value20;
public int Count5;
public double Value21;
public int Count6;
public int Count7;
public int Count8;
public int Count9;
public double Value22;
public double Value23;
public bool Flag1;
public double Value24;
public double Value25;
public double Value26;
public double Value27;
public double Value28;
public int Count10;
public bool Flag2;
public bool Flag3;
public double Value29;
public double Value30;
public int Count11;
public double Value31;
public double Value32;
public double Value33;
public double Value34;
public double Value35;
public double Value36;
public double Value37;
public double Value38;
public double Value39;
public int Count12;
public double Value40;
public double Value41;
public double Value42;
public double Value43;
public double Value44;
public double Value45;
public double Value46;
public double Value47;
public double Value48;
public double Value49;
public double Value50;
public double Value51;
public double Value52;
public double Value53;
public double Value54;
public double Value55;
public double Value56;
public double Value57;
public double Value58;
public double Value59;
public bool Flag4;
public double Value60;
public double Value61;
public double Value62;
public int Count13;
public double Value63;
public double Value64;
public double Value65;
public double Value66;
public double Value67;
public double Value68;
}
/// <summary>
/// Every implementation must assign all four out buckets on every return path, including when it
/// returns false.
/// </summary>
private delegate bool IDomReader(VolumeAnalysisData data, double value1, double value2, double value3, global::App.Planning.PlanState state, out global::App.Planning.VolumeBucket bucket1, out global::App.Planning.VolumeBucket bucket2, out global::App.Planning.VolumeBucket bucket3, out global::App.Planning.VolumeBucket bucket4);
private delegate bool IDomSnapshot(global::App.Planning.IndicatorInstance instance, List<global::App.Planning.Timing> timings, global::App.Planning.PlanState state, bool flag, string text);
private delegate global::App.Planning.Balance IDomWriter(global::App.Planning.Session session, global::App.Planning.PlanState state, double value1, double value2);
private delegate int CountCalculator(global::App.Planning.PlanState state, global::Model.SessionBoundaryInfo boundary, int value1, int value2);
private delegate global::Model.CompositeLvn SideResolver(global::App.Planning.Session session, global::App.Planning.PlanState state);
private delegate string LabelFormatter(global::App.Planning.PlanState state, string text, global::Model.SessionBoundaryInfo boundary);
/// <summary>
/// Close is 0 and is the value of default(PriceMode).
/// </summary>
internal enum PriceMode
{
Close,
Typical,
Median,
Weighted
}
/// <summary>
/// None2 is 0 and is the default value.
/// </summary>
internal enum AbsorptionFailureResult
{
None2,
Held,
Failed,
Expired
}
/// <summary>
/// Hidden is 0, so a zeroed RowLabelInfo.Grade reads Hidden.
/// </summary>
internal enum DisplayMode
{
Hidden,
Compact,
Normal,
Detailed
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
public Indicator18.LabelMode Mode;
public double Value1;
public double Value2;
public Indicator18.RowLabelInfo Row;
public double Value3;
public string Description;
}
/// <summary>
/// Off is 0 and is the default value.
/// </summary>
internal enum ClusterMode
{
Off,
Volume,
Delta,
Trades
}
internal struct AlertFlags
{
public bool Flag1;
public bool Flag2;
public bool Flag3;
public bool Flag4;
public int Count;
public bool Flag5;
public string Description;
}
internal struct MarkerInfo2
{
public double Quality;
public string Session;
public bool IsBlocked;
public string Summary;
}
/// <summary>
/// Calm is 0 and is the default value.
/// </summary>
internal enum HmmRegime
{
Calm,
Trending,
Volatile
}
internal struct CascadeInput
{
public double AbsorptionRatio;
public bool IsAbsorbing;
public bool IsDepleted;
public string Description;
}
/// <summary>
/// Members take 0 to 3 in declaration order. Inserting or reordering them changes the integer value
/// of each existing member.
/// </summary>
internal enum CascadeLevel
{
None2,
Elevated,
Warning,
Critical
}
/// <summary>
/// Continue is 0, so a zero-initialised LifecycleResult.Action reads Continue.
/// </summary>
internal enum LifecycleAction
{
Continue,
ReduceSize,
Halt
}
internal struct AtrRegimeResult
{
public double Value1;
public double Value2;
public double Value3;
public bool Flag1;
public bool Flag2;
public bool Flag3;
public string Description;
}
internal struct MetaManagementResult
{
public Indicator18.LifecycleResult Lifecycle;
public Indicator18.AtrRegimeResult AtrRegime;
public Indicator18.ProfileTextInfo ProfileText;
public double Value;
public string Description;
}
private struct MultiImbalanceTrade
{
public DateTime Time;
public double Price;
public int Count;
}
internal enum FuelKind
{
None,
Initiative,
Responsive,
Exhausted
}
/// <summary>
/// None is 0 and is the default value.
/// </summary>
internal enum DeathKind
{
None,
Absorbed,
Faded,
Reversed,
Expired,
Broken
}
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
/// <summary>
/// Members are numbered explicitly, so the integer values are 0, 3, 4 and 5 rather than 0 to 3.
/// Casting 1 or 2 to this type yields a value that matches no named member.
/// </summary>
internal enum AbsorptionSide
{
/// <summary>
/// Being 0, this is the value of default(AbsorptionSide), so ModeInput.Absorption reads None2 until
/// it is assigned.
/// </summary>
None2 = 0,
Bid = 3,
Ask = 4,
Both = 5
}
/// <summary>
/// Off is 0, so a zeroed ModeInput.PriceActionLevel reads Off.
/// </summary>
internal enum FillMode
{
Off,
Solid,
Gradient,
Outline,
Hatched
}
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
internal enum LabelMode
{
None,
Short,
Long,
Full,
Custom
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
public double Value1;
public double Value2;
public bool Flag1;
public bool Flag2;
public bool Flag3;
public double Value3;
public string Description;
}
internal struct LvnProximityResult
{
public double Value1;
public int Count1;
public int Count2;
public int Count3;
public double Value2;
public string Description;
}
internal struct ImpactResult
{
public double Value1;
public double Value2;
public double Value3;
public double Value4;
public string Description;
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
/// A default instance has Level None2 and PenaltyMultiplier 0, not 1.
/// </summary>
internal struct LiquidityCascadeResult
{
public Indicator18.CascadeLevel Level;
public double AbsorptionStrength;
public double Score;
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
public double Value1;
public double Value2;
public string Text;
}
/// <summary>
/// The values run from Default = 0 to Custom = 6 in declaration order. A zeroed ColorInfo.Genotype
/// reads Default.
/// </summary>
internal enum ColorMode
{
Default,
Delta,
Volume,
Trades,
Imbalance,
Heat,
Custom
}
/// <summary>
/// PriceSide.Bid is 1 and PriceSide.Ask is 2, but AbsorptionSide.Bid is 3 and AbsorptionSide.Ask is
/// 4. A plain integer cast between the two enums does not map side to side.
/// </summary>
internal enum PriceSide
{
None,
Bid,
Ask,
Both
}
internal enum BreathingKind
{
None,
Expanding,
Contracting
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
public bool IsActive;
public double Value1;
public double Value2;
public double Value3;
public int Count;
public long Ticks1;
public long Ticks2;
public long Ticks3;
}
/// <summary>
/// This type is public and nested in a public class, so code outside the assembly can see it.
/// Changing its fields affects those callers too.
/// </summary>
public struct FluxWallSnapshot
{
public double Value1;
public bool Flag;
public double Value2;
public double Value3;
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
private enum ChartPartMode
{
None,
Body,
Wick,
Volume,
Delta,
Profile,
Labels,
All
}
/// <summary>
/// This type is public like FluxWallSnapshot, so its field layout is visible beyond the assembly.
/// </summary>
public struct PulledWallSnapshot
{
public double Value1;
public bool Flag1;
public double Value2;
public double Value3;
public bool Flag2;
}
/// <summary>
/// Both colour fields default to Color.Empty, and every int setting defaults to 0.
/// </summary>
private struct RangeProfileSettings
{
public int SourceFlags;
public int a;
public int OverlayFlags;
public int b;
public int C;
public int c;
public bool dxi;
public bool dxj;
public bool dxk;
public Color dxl;
public Color dxm;
public bool dxn;
public bool dxo;
public bool dxp;
public int D;
public int d;
public int E;
public int e;
// Other names the callers use: right source/overlays, value area %, price step, value area/POC/VWAP shown, POC/VWAP colour, tape step.
public int SecondarySource => a; public int SecondaryFlags => b;
public int VaPercent { get => C; set => C = value; } public int ValueAreaPct => C; public int VaPct => C; public int KeyWidth => C;
public int RowTicks => c; public int PriceStepTicks => c; public int Step => c; public int SwingLegReach => c;
public bool KeyPathMode => dxi; public bool BorderMulti => dxj; public bool ShowVwap => dxk; public bool ModeFlag => dxk; public bool DeltaMulti => dxk;
public Color BorderColor => dxl; public Color DeltaColor => dxm; public int SwingLegLength => d; public int BuyTh => d;
}
private struct BoolPair
{
public bool First;
public bool Second;
}
private struct BarVolumeEntry
{
public double A;
public int cdd;
}
/// <summary>
/// Both rectangles default to RectangleF.Empty, which has zero size at the origin.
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
internal struct TimeVolumeState
{
public long Time;
public int Count;
public double Volume;
public long Start;
public long End;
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
public bool dac;
// The names the DOM window painters read, over the theme slots above.
public Color Background => A; public Color Ground => A; public Color Panel => a; public Color Surface => a;
public Color Border => B; public Color Text => b; public Color TextPrimary => b; public Color TextBright => b; public Color labelColor => b;
public Color TextSecondary => C; public Color Label => C; public Color TextMuted => c; public Color Soft => c;
public Color Accent => D; public Color Highlight => d; public Color highlightColor => d; public Color chipColor => E;
public Color sliceColor => e.IsEmpty ? c : e; public Color dwellColor => H;
}
internal struct LevelSnapshot2
{
public double Value1;
public double Value2;
public double Value3;
public double Value4;
}
/// <summary>
/// Returning void does not relax the rule: all four out buckets must be assigned before the method
/// returns.
/// </summary>
private delegate void IDomBuffer(global::App.Planning.PlanState state, double value1, double value2, double value3, double value4, double value5, out global::App.Planning.VolumeBucket bucket1, out global::App.Planning.VolumeBucket bucket2, out global::App.Planning.VolumeBucket bucket3, out global::App.Planning.VolumeBucket bucket4);
/// <summary>
/// Both result and nextTransform are out parameters, so each implementation must set them on every
/// path.
/// </summary>
private delegate void IDomState(global::App.Planning.PlanRecord record, global::App.Planning.PlanState state, global::App.Planning.Transform transform, global::App.Planning.IndicatorInputs inputs, global::App.Planning.MtfDecision decision, bool flag, out global::App.Planning.IndicatorState result, out global::App.Planning.Transform nextTransform);
private delegate bool CountHandler(global::App.Planning.PlanState state, global::Model.SessionBoundaryInfo boundary, int value);
private delegate void ResetHandler(global::App.Planning.PlanState state);
private delegate global::Model.SessionBoundaryInfo NameProvider(string name);
}
}
