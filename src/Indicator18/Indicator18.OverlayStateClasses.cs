/*
 * Declares the nested data holders that the Indicator18 partial class keeps its state in: bar and
 * per-price rows, price buckets, gaps, level lifetimes, range profiles, box and session settings,
 * order-flow tallies, shelf jobs and snapshot results. Most are plain classes with public fields
 * and no logic, so every rule about their contents is kept by the code that fills and reads them.
 * Some hold others: a BarSeries owns a list of FootprintLevel rows, a DwellLayer points at a
 * RangeProfile, and LvnLifeNode and OrderFlowState each carry a LevelLifeState. RangeProfile
 * exposes several names over each of its backing fields, and its POC and value-area ticks start at
 * long.MinValue to match the unset test in LevelSnapshot.IsValid3. LevelSnapshot and ProfileBlock
 * take all their values through a constructor into readonly fields.
 */
namespace Indicator18
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;

    using TradingPlatform.BusinessLayer;

    public sealed partial class Indicator18 : Indicator, IVolumeAnalysisIndicator, Contracts.IIndicatorHost
    {
        /// <summary>
        /// No member here computes anything, so every field keeps its type default (0, null, false,
        /// an empty Rectangle) until the code that lays out the panel sets it.
        /// </summary>
        private sealed class DomPanelLayout
        {
            // A/B body left/right, a time-label x, b/C body top/bottom, c rows, D row height,
            // d/E gap row and gap height, e crosshair x, F/f status top/height.
            public int A;
            public int a;
            public int B;
            public int b;
            public int C;
            public int c;
            public int D;
            public int d;
            public int E;
            public int e;
            public int F;
            public int f;

            public long dus;

            public long dut;

            public double duu;

            public string duv;

            public float duw;

            public float dux;

            /// <summary>
            /// The class implements no IDisposable, so it never releases this font itself.
            /// </summary>
            public System.Drawing.Font duy;

            public Indicator18.Palette duz;

            /// <summary>
            /// These three arrays are null until assigned, and nothing here ties their lengths to
            /// one another.
            /// </summary>
            public string[] dva;

            public float[] dvb;

            public float[] dvc;

            public bool dvd;

            public System.Drawing.Rectangle dve;
        }

        /// <summary>
        /// Direction and Kind are sbyte fields, so each holds a small signed code from -128 to 127.
        /// This class does not define what those codes mean.
        /// </summary>
        private sealed class PriceBucket
        {
            public sbyte Direction;

            public System.DateTime StartUtc;

            public double Price;

            public double Ratio;

            /// <summary>
            /// EndUtc has no unset marker of its own and reads DateTime.MinValue (ticks 0) until it
            /// is assigned.
            /// </summary>
            public System.DateTime EndUtc;

            public double HighPrice;

            public double LowPrice;

            public sbyte Kind;

            public string SymbolName;

            public bool IsFaded;
        }

        private sealed class BarSeries
        {
            public int Index;

            /// <summary>
            /// Levels starts as an empty list, so a new BarSeries can be iterated at once. The
            /// field is public, though, and can still be replaced or set to null.
            /// </summary>
            public System.Collections.Generic.List<Indicator18.FootprintLevel> Levels
            = new System.Collections.Generic.List<Indicator18.FootprintLevel>();

            public System.DateTime Time;

            public double Open;

            public double High;

            public double Low;

            public double Close;

            public double Volume;

            /// <summary>
            /// Delta is stored beside BuyVolume and SellVolume, not derived from them, so nothing
            /// here keeps it equal to their difference.
            /// </summary>
            public double Delta;

            public double BuyVolume;

            public char Origin;

            public double SellVolume;

            public double PocPrice;

            public double Trades;

            public double Vlo;

            public double Vhi;

            /// <summary>
            /// Bar is null until assigned, and nothing links it to the Open, High, Low, Close and
            /// Volume copies held above.
            /// </summary>
            public TradingPlatform.BusinessLayer.HistoryItemBar Bar;
        }

        private sealed class FootprintLevel
        {
            public double Price;

            public double SellVolume;

            public double BuyVolume;

            public double Delta;

            public double TotalVolume;

            public double BuyTrades;

            public double SellTrades;

            public bool InValueArea;

            /// <summary>
            /// Volume is a read-only alias of TotalVolume, not a sum of BuyVolume and SellVolume,
            /// so it changes only when TotalVolume is written.
            /// </summary>
            public double Volume => TotalVolume;

            /// <summary>
            /// Trades is computed on every read: BuyTrades 4 and SellTrades 6 give 10.
            /// </summary>
            public double Trades => BuyTrades + SellTrades;

            public double BidRatio;

            public double AskRatio;

            public bool IsPoc;

            public bool IsBidImbalance;

            public bool IsAskImbalance;

            public int Row;

            public int BidStack;

            public int AskStack;

            /// <summary>
            /// lastSwing starts at -2 instead of 0, so a fresh level holds a value distinct from
            /// both 0 and -1.
            /// </summary>
            public int lastSwing = -2;
        }

        public sealed class FvgGap
        {
            /// <summary>
            /// ClosedBar and IfvgBar start at -1, so an unset close or inversion never looks like
            /// bar index 0. Prev and Next have no such marker and default to 0.
            /// </summary>
            public int ClosedBar = -1;

            public int IfvgBar = -1;

            public int Prev;

            public int Mid;

            public int Next;

            public System.DateTime BarTimeUtc;

            /// <summary>
            /// Lo and Hi are plain fields with no ordering check, so any code that needs Lo &lt;=
            /// Hi has to keep that itself.
            /// </summary>
            public double Lo;

            public double Hi;

            public bool IsBullish;

            /// <summary>
            /// IfvgTimeUtc and ClosedTimeUtc have no marker of their own and stay at
            /// DateTime.MinValue until set. The -1 in IfvgBar and ClosedBar is what marks an unset
            /// event.
            /// </summary>
            public System.DateTime IfvgTimeUtc;

            public System.DateTime ClosedTimeUtc;
        }

        /// <summary>
        /// All four properties read the same inherited MatchTimestamp, so they always agree. None
        /// can be set through this class.
        /// </summary>
        internal sealed class LevelLifeState : App.Licensing.SearchState
        {
            // When the level's life ended (0 while alive), under the names its readers use.
            public long EndTicks => MatchTimestamp;
            public long Ticks => MatchTimestamp;
            public long BreakEndUtcTicks => MatchTimestamp;
            public long a => MatchTimestamp;
        }

        private sealed class LvnLifeNode
        {
            // dwd: tick first seen; A: price; a: score; dwe: scans unmatched; dwf: tick it died (0 = alive)
            public long dwd;

            public double A;

            public double a;

            public int dwe;

            public long dwf;

            /// <summary>
            /// dwg is created with each node and is readonly, so it is never null and cannot be
            /// swapped for another instance. Its own state can still change.
            /// </summary>
            public readonly Indicator18.LevelLifeState dwg = new Indicator18.LevelLifeState();
        }

        private sealed class RangeProfile
        {
            // A/a box start/end ticks, dwh/dwi price low/high, dwj row step ticks, dwk value area %,
            // dwl build time, dwm row keys (ticks), dwn/dwo/B buy/sell/other volume per row, b/C TPO
            // rows, dwp tick size, dwt total volume, dwu/c the series' other sums, dwv TPO bars.
            public long A;

            public long a;

            public double dwi;

            public double dwh;

            public int dwj;

            public int dwk;

            public System.DateTime dwl;

            public long[] dwm;

            public double[] B;

            public double[] dwn;

            public double[] dwo;

            public double[] b;

            public double[] C;

            public double dwt;

            public double c;

            public double dwu;

            public double dwp;

            public int dwv;

            /// <summary>
            /// dww (the VWAP points) and dwy, like the arrays above, are null until assigned. Check
            /// them before use.
            /// </summary>
            public System.Collections.Generic.List<System.ValueTuple<long, double>> dww;

            public bool dwx;

            public System.Collections.Generic.List<System.ValueTuple<float, float, string, int, bool>> dwy;

            public double[] dwz;

            public string dxa;

            /// <summary>
            /// These three ticks (POC, value area high and low) start at long.MinValue, the same
            /// value LevelSnapshot.IsValid3 treats as unset. A tick of 0 therefore still counts as
            /// a real tick. Keep that value if these fields feed a snapshot.
            /// </summary>
            public long dwq = -9223372036854775808L;

            public long dwr = -9223372036854775808L;

            public long dws = -9223372036854775808L;

            public double Interval;

            // The names the cache file, the session, auto-profile, tape-meter and DOM readers use.
            public long StartTicks { get => A; set => A = value; }
            public long EndTicks { get => a; set => a = value; }
            public double LowPrice { get => dwh; set => dwh = value; } public double PriceLow { get => dwh; set => dwh = value; } public double PriceLo => dwh;
            public double HighPrice { get => dwi; set => dwi = value; } public double PriceHigh { get => dwi; set => dwi = value; } public double PriceHi => dwi;
            /// <summary>
            /// Each line here maps every name it declares to one backing field. Setting RowTicks =
            /// 4 also makes StartIndex and PriceStepTicks read 4, and the same holds for the names
            /// on every other line.
            /// </summary>
            public int StartIndex { get => dwj; set => dwj = value; } public int RowTicks { get => dwj; set => dwj = value; } public int PriceStepTicks => dwj;
            public int EndIndex { get => dwk; set => dwk = value; } public int ValueAreaPct { get => dwk; set => dwk = value; } public int VaPercent => dwk;
            public System.DateTime RequestUtc { get => dwl; set => dwl = value; } public System.DateTime BuiltUtc { get => dwl; set => dwl = value; }
            /// <summary>
            /// BuiltTicks and stampTk both read dwl.Ticks, which is 0 until dwl is assigned.
            /// </summary>
            public long BuiltTicks => dwl.Ticks; public long stampTk => dwl.Ticks;
            public long[] BinTicks { get => dwm; set => dwm = value; } public long[] RowVolumes { get => dwm; set => dwm = value; }
            public long[] Prices => dwm; public long[] PriceTicks => dwm; public long[] BinLo => dwm; public long[] PriceKeys => dwm;
            public double[] BuyVolumes { get => dwn; set => dwn = value; } public double[] BuyVol => dwn; public double[] AskVolumes => dwn; public double[] volumes => dwn;
            public double[] SellVolumes { get => dwo; set => dwo = value; } public double[] SellVol => dwo; public double[] BidVolumes => dwo; public double[] upVolumes => dwo;
            public double[] DeltaVolumes { get => B; set => B = value; } public double[] ticks => B;
            public double TickSize { get => dwp; set => dwp = value; }
            /// <summary>
            /// FromTicks is the setter behind PocTicks. After FromTicks = 1234, PocTicks reads
            /// 1234, and until then it reads long.MinValue.
            /// </summary>
            public long FromTicks { get => dwq; set => dwq = value; } public long PocTicks => dwq;
            public long ToTicks { get => dwr; set => dwr = value; } public long VahTicks => dwr;
            public long LastTicks { get => dws; set => dws = value; } public long ValTicks => dws;
            public double TotalVolume { get => dwt; set => dwt = value; } public double VtMax => dwt;
            public double MaxVolume { get => dwu; set => dwu = value; }
            public double PocPrice { get => c; set => c = value; }
            public int BinCount { get => dwv; set => dwv = value; } public int Tpo => dwv;
            public bool ModeFlag => dwx;
        }

        private sealed class BoxConfig
        {
            public int dxb;

            public int a;

            public int B;

            public int b;

            public bool dxc;

            public bool dxd;

            public bool dxe;

            public int C;

            public int D;

            public int d;

            public int c;

            /// <summary>
            /// MemberwiseClone makes a shallow copy, but every field of BoxConfig is an int or a
            /// bool, so the clone shares nothing with the source. Changing one does not change the
            /// other.
            /// </summary>
            public Indicator18.BoxConfig Clone()
            {
                return (Indicator18.BoxConfig)(MemberwiseClone());
            }

            /// <summary>
            /// The fields from here down start at non-zero defaults (68, 1, true, 25). A Clone
            /// carries their current values, not these defaults.
            /// </summary>
            public int E = 68;

            public int e = 1;

            public bool dxf = true;

            public bool dxg = true;

            public bool dxh = true;

            public int F = 1;

            public int f = 25;

            public int G = 1;
        }

        private sealed class DwellLayer
        {
            public System.DateTime Open;

            public System.DateTime Close;

            /// <summary>
            /// Profile is a reference, so a DwellLayer sees any later change made to the
            /// RangeProfile it points at.
            /// </summary>
            public Indicator18.RangeProfile Profile;

            public System.DateTime Built;

            public bool Final;

            public double[] DwellDelta;

            public double DwellMax;

            public int DwellBars;

            public bool SpringAvailable;

            public bool SpringTouch;

            public bool IsEstimated;

            public double[] Dwell;

            public double DeltaScale;

            public double LastOpen;

            public string Status;

            /// <summary>
            /// Duration is recomputed on each read from Close minus Open. An Open of 09:30 and a
            /// Close of 10:00 give 30 minutes, and a Close earlier than Open gives a negative span.
            /// </summary>
            public System.TimeSpan Duration => Close - Open;
        }

        private sealed class OrderFlowState : Contracts.SignalTracker
        {
            public double Cvd;

            public double CvdHigh;

            /// <summary>
            /// LastTouch is null until assigned, unlike the LevelLifeState that LvnLifeNode creates
            /// up front.
            /// </summary>
            public Indicator18.LevelLifeState LastTouch;

            public double Price;

            public int ScaleCount;

            public int Age;

            public long LastHitTicks;

            public int BarIndex;

            public int LastBarIndex;

            public long LastTick;

            public double CvdLow;

            public double Delta;

            public long BuyTicks;

            public long SellTicks;

            public double BuyVolume;

            public double SellVolume;

            public bool IsDivergent;

            public long ResetTick;

            public double Imbalance;

            /// <summary>
            /// Each average sits beside its raw value and is not computed here, so it is only as
            /// current as the last code that wrote it.
            /// </summary>
            public double ImbalanceAverage;

            public double Pressure;

            public double PressureAverage;

            public double Momentum;

            public double MomentumAverage;

            public double Score;
        }

        private sealed class ShelfJob
        {
            public string Symbol;

            public int FirstIndex;

            public int LastIndex;

            public long FromTick;

            public long ToTick;

            public bool IsHistory;

            public double TickSize;

            public double MinVolume;

            public bool IncludeLive;

            public int MaxClusters;

            public bool IsCancelled;

            public long Version;

            public int Period;

            public bool IsDone;

            /// <summary>
            /// Ticks, Volumes, BuyVolumes, SellVolumes and Deltas are separate arrays, null until
            /// assigned. Nothing here ties their lengths to each other or to RowCount.
            /// </summary>
            public long[] Ticks;

            public double[] Volumes;

            public double[] BuyVolumes;

            public double[] SellVolumes;

            public double[] Deltas;

            public int RowCount;

            public int MinRows;

            public bool Merge;

            /// <summary>
            /// Clusters is null until assigned.
            /// </summary>
            public System.Collections.Generic.List<Contracts.ShelfCluster> Clusters;

            public double Threshold;

            public int MinWidth;

            public int MaxWidth;

            public int MinTouches;

            public int MaxGap;

            public int Lookback;

            public int Step;

            public int Mode;

            public long CreatedTick;
        }

        private sealed class SessionSettings
        {
            private bool enabled = true, autoProfile, extendLines, showBand, boxRth, touchVerdict;
            /// <summary>
            /// manualOverride is a bool?, so it has three states: null by default, true and false.
            /// </summary>
            private bool? manualOverride;
            private int daysBack, vaPct, bandTicks;
            private string manualOpen, manualClose;
            public bool Enabled() => enabled; public void SetEnabled(bool v) => enabled = v;
            public bool AutoProfile() => autoProfile; public void SetAutoProfile(bool v) => autoProfile = v;
            public int DaysBack() => daysBack; public void SetDaysBack(int v) => daysBack = v;
            public bool ExtendLines() => extendLines; public void SetExtendLines(bool v) => extendLines = v;
            public bool ShowBand() => showBand; public void SetShowBand(bool v) => showBand = v;
            public bool BoxRth() => boxRth; public void SetBoxRth(bool v) => boxRth = v;
            public bool TouchVerdict() => touchVerdict; public void SetTouchVerdict(bool v) => touchVerdict = v;
            public int VaPct() => vaPct; public void SetVaPct(int v) => vaPct = v;
            public int BandTicks() => bandTicks; public void SetBandTicks(int v) => bandTicks = v;
            public bool? ManualOverride() => manualOverride; public void SetManualOverride(bool? v) => manualOverride = v;
            public string ManualOpen() => manualOpen; public void SetManualOpen(string v) => manualOpen = v;
            public string ManualClose() => manualClose; public void SetManualClose(string v) => manualClose = v;
            // The legend reads these display switches.
            public bool IsCurrent() => ShowLevels; public bool ShowPoc() => ShowLabels; public bool ShowDelta() => ShowSummary;
            /// <summary>
            /// UsePrecisePoc returns autoProfile, so SetAutoProfile drives both AutoProfile() and
            /// UsePrecisePoc().
            /// </summary>
            public bool UsePrecisePoc() => autoProfile;

            /// <summary>
            /// ThresholdPercent, MinCount and MaxCount start at 70, 3 and 5. Nothing here checks
            /// that MinCount stays at or below MaxCount.
            /// </summary>
            public int ThresholdPercent { get; set; } = 70;

            public int MinCount { get; set; } = 3;

            public int MaxCount { get; set; } = 5;

            /// <summary>
            /// accountName is read from the text resources when the object is built and has no
            /// setter, so it keeps that value for the life of the instance.
            /// </summary>
            private string accountName = Resources.TextResources.DefaultSymbolName();
            public string AccountName() => accountName;

            /// <summary>
            /// UseDefaultAccount starts as true, not null.
            /// </summary>
            public bool? UseDefaultAccount { get; set; } = new bool?(true);

            public string PrimaryName { get; set; } = Resources.TextResources.DefaultPrimaryName();

            public string SecondaryName { get; set; } = Resources.TextResources.DefaultSecondaryName();

            /// <summary>
            /// Values starts empty and uses the default string comparer, so its keys are matched by
            /// exact, case-sensitive comparison.
            /// </summary>
            public System.Collections.Generic.Dictionary<string, string> Values { get; set; }
            = new System.Collections.Generic.Dictionary<string, string>();

            public bool ShowLevels { get; set; } = true;

            public bool ShowLabels { get; set; } = true;

            public bool ShowAlerts { get; set; } = true;

            public bool ShowSummary { get; set; } = true;

            public bool ShowHistory { get; set; } = true;

            public int Version { get; set; } = 1;
        }

        internal sealed class LevelSnapshot
        {
            public readonly long VahTicks;

            public readonly long ValTicks;

            public readonly long PocTicks;

            public readonly double ratio;

            public readonly string SessionLabel;

            public readonly string ProfileLabel;

            /// <summary>
            /// The parameters land under other names: startTick goes to VahTicks, endTick to
            /// ValTicks, peakTick to PocTicks, label to SessionLabel and note to ProfileLabel. The
            /// readonly fields then fix these values for the life of the snapshot.
            /// </summary>
            public LevelSnapshot
            (
                long startTick,
                long endTick,
                long peakTick,
                double ratio,
                string label,
                string note
            )
            {
                VahTicks = startTick;
                ValTicks = endTick;
                PocTicks = peakTick;
                this.ratio = ratio;
                SessionLabel = label;
                ProfileLabel = note;
            }

            /// <summary>
            /// For example, new LevelSnapshot(100, 90, long.MinValue, 0.7, ...) is valid, while the
            /// same call with ratio 0 or with endTick long.MinValue is not.
            /// </summary>
            public bool IsValid3
            {
                get
                {
                    // A snapshot is valid only when the ratio is above zero and both ends are set.
                    // A NaN or zero ratio fails, and so does either end still at long.MinValue.
                    // PocTicks is not checked, so it may still be long.MinValue on a valid
                    // snapshot.
                    return ratio > 0d && VahTicks != long.MinValue && !(ValTicks == long.MinValue);
                }
            }
        }

        internal sealed class ProfileBlock
        {
            public readonly long[] volumes;

            public readonly double[] Values;

            public readonly double[] Weights;

            public readonly double Total;

            public readonly double Maximum;

            public readonly double High;

            public readonly double Low;

            public readonly long StartTick;

            public readonly long EndTick;

            public readonly long PocTick;

            public readonly int RowCount;

            public readonly int PocIndex;

            public readonly string Key;

            public ProfileBlock
            (
                long[] volumes,
                double[] values,
                double[] weights,
                double total,
                double maximum,
                double high,
                double low,
                long startTick,
                long endTick,
                long pocTick,
                int rowCount,
                int pocIndex,
                string key
            )
            {
                // The arrays are stored as the references passed in. readonly stops these fields
                // from being reassigned, but not the arrays' contents from changing.
                this.volumes = volumes;
                Values = values;
                Weights = weights;
                Total = total;
                Maximum = maximum;
                High = high;
                Low = low;
                StartTick = startTick;
                EndTick = endTick;
                PocTick = pocTick;
                RowCount = rowCount;
                PocIndex = pocIndex;
                Key = key;
            }

            public bool HasVolumes
            {
                get
                {
                    // Total is taken from the constructor, not summed from volumes, so HasVolumes
                    // trusts the caller. A three-element volumes array with Total 0 gives false,
                    // and so does a null or empty array with any Total.
                    return volumes != null && volumes.Length != 0 && Total > 0d;
                }
            }
        }

        private sealed class AlertState
        {
            public System.DateTime StartTime;

            public System.DateTime EndTime;

            public double Price;

            public int Side;

            public bool IsStrong;

            public string Message;

            public double Score;
        }

        internal sealed class DomVaResult
        {
            /// <summary>
            /// Both arrays start empty rather than null, so a fresh result can be iterated with
            /// Length 0. Nothing here keeps Ticks and Tags the same length.
            /// </summary>
            public long[] Ticks = new long[0];

            public string[] Tags = new string[0];
        }
    }
}
