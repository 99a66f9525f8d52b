/*
 * Records one simulated backtest trade as public fields and private values, with many methods and
 * properties that give callers other names for the same data. Every derived answer comes only from
 * stored fields: the side from where Target1 lies against EntryPrice, and closed, target and stop
 * from ExitKind. Nothing is computed when a field is set, so callers must fill EntryPrice, Target1
 * and ExitKind before asking for the side or the outcome.
 */
using System;
using Contracts;

namespace Model
{
    /// <summary>
    /// One simulated trade of the backtest: what was entered, how it exited and what the features were.
    /// </summary>
    internal sealed class TradeLog
    {
        /// <summary>
        /// Setup() gives the text form of this value through ToString.
        /// </summary>
        public RuleId RuleName;
        public string Symbol, DirectionLabel;
        public DateTime EntryTime, ExitTime;
        public double EntryPrice, ExitPrice, StopLoss, Target1, PnlTicks, MfeTicks, MaeTicks, AggregateScore;
        public int BarsHeld;
        public TradeKind ExitKind;
        /// <summary>
        /// global:: makes the lookup start at the root namespace, so this type is found as
        /// Indicator18.Indicator18.BacktestRuleTable whatever names are in scope inside Model.
        /// </summary>
        public global::Indicator18.Indicator18.BacktestRuleTable RuleTable;
        public bool AllowCandidate, AmbiguousSameBar, AntiTrapModeActive, BothStopAndTarget1SameBar, BothStopAndTarget2SameBar, Field26;
        public bool Field27, Field28, Field38, Field39, Field40, Field52;
        public bool Field53, Field54, Field55, Field72, Field76, Field79;
        public bool Field80, Field81, Field82, Field83, Field84, Field85;
        public bool Field86, Field87, Field88, ImbalanceAligned, IsPartialClose, LiquidityChaseBlockActive;
        public bool MasterAllow, OfiAligned, PassedMasterVeto, PassedThreshold, PreEntryStructureComplete, ProfileAligned;
        public bool RetestFresh, SweepFresh, VwapAligned;
        public double AtrPoints, EntropyRaw, ExpectedTarget1Points, ExpectedTarget2Points, ExpectedValuePoints, Field01;
        public double Field02, Field03, Field04, Field05, Field08, Field09;
        public double Field10, Field11, Field12, Field14, Field15, Field16;
        public double Field18, Field19, Field20, Field21, Field22, Field23;
        public double Field24, Field25, Field31, Field32, Field33, Field34;
        public double Field35, Field36, Field37, Field41, Field42, Field43;
        public double Field44, Field47, Field48, Field49, Field50, Field51;
        public double Field57, Field58, Field59, Field60, Field61, Field65;
        public double Field66, Field67, Field68, Field69, Field70, Field71;
        public double Field73, Field74, Field75, Field77, Field78, Field89;
        public double Field90, FirstAdverseExcursionTicks, FirstFavorableCaptureRatio, FirstFavorableExcursionTicks, HmmMostLikelyState, IcebergResistanceDist;
        public double IvbAggregateScore, IvbBoxTicks, IvbBreakDistTicks, IvbEntryPrice, IvbTriggerPrice, LimitOrderImbalanceRatio;
        public double LiquidityOrderblockRecentVolumeRatio, MaxGiveBackTicks, MfeCaptureRatio, MinutesSinceImbalance, MinutesSincePrimaryRthOpen, MinutesSinceSecondaryRthOpen;
        public double MinutesToCombinedRthClose, MinutesToEsRthClose, MinutesToNqRthClose, OfiValue, OrderblockVolumeThresholdRatio, OriginalRiskTicks;
        public double PnlR, PositionSize, RiskPoints, RiskTicks, RMultiple, RunnerPnlTicks;
        public double SessionCloseRisk, T1PnlTicks, Target1LossSensitivity, Target1Ticks, Target2, Target2LossSensitivity;
        public double Target2Ticks, ThresholdValue, ZScore;
        public int BarsBetweenLiquidityOrderblockAndLiquiditySweep, BarsToFirstAdverse, BarsToFirstFavorable, CtvDelta, CurrentRuleCountAboveThreshold, ImbalanceBarIndex;
        public int NearestDpipDistanceTicks, NofiValue;
        public string BlockedSessionContext, DataSplit, Field29, Field46, Field56, Field91;
        public string OverlappedSession, PriceDisplacementRegime, Reason, SameBarEvaluationMode, TradeId;
        /// <summary>
        /// These values are kept behind methods, not properties, so callers reach them with call
        /// syntax such as trade.Atr() or trade.e(x).
        /// </summary>
        private double _Atr, _Commission, _Confidence, _Delta, _e, _F, _Imbalance, _Momentum, _Quantity, _RiskReward, _Slippage, _Spread;
        private double _T, _t, _Volatility;
        private int _EntryBar, _ExitBar, _f, _HoldSeconds, _Lots, _Rank, _Retries, _SignalCount;
        private string _gay, _I, _Outcome;
        private Contracts.TradeKind _gay_TradeKind;
        private bool _i, _IsBreakout, _IsFilled, _IsFlagged, _IsGateApproved, _IsManual, _IsReversal, _IsVetoed, _M, _n, _O;
        public double Atr() => _Atr;
        public double Commission() => _Commission;
        public double Confidence() => _Confidence;
        public double Delta() => _Delta;
        public void e(double value) => _e = value;
        public int EntryBar() => _EntryBar;
        public int ExitBar() => _ExitBar;
        public void F(double value) => _F = value;
        public int f() => _f;
        /// <summary>
        /// The two gay overloads use different fields: gay() returns the string _gay, while
        /// gay(TradeKind) writes _gay_TradeKind, so calling the setter doesn't change what gay()
        /// returns.
        /// </summary>
        public string gay() => _gay;
        public void gay(Contracts.TradeKind value) => _gay_TradeKind = value;
        public int HoldSeconds() => _HoldSeconds;
        public string I() => _I;
        public void i(bool value) => _i = value;
        public double Imbalance() => _Imbalance;
        public bool IsBreakout() => _IsBreakout;
        public bool IsFilled() => _IsFilled;
        public bool IsFlagged() => _IsFlagged;
        public bool IsGateApproved() => _IsGateApproved;
        public bool IsManual() => _IsManual;
        public bool IsReversal() => _IsReversal;
        public bool IsVetoed() => _IsVetoed;
        public int Lots() => _Lots;
        public bool M() => _M;
        public double Momentum() => _Momentum;
        public void n(bool value) => _n = value;
        public void O(bool value) => _O = value;
        public string Outcome() => _Outcome;
        public double Quantity() => _Quantity;
        public int Rank() => _Rank;
        public int Retries() => _Retries;
        public double RiskReward() => _RiskReward;
        public int SignalCount() => _SignalCount;
        public double Slippage() => _Slippage;
        public double Spread() => _Spread;
        public void T(double value) => _T = value;
        public void t(double value) => _t = value;
        public double Volatility() => _Volatility;

        // Other names the callers use for the members above.
        public DateTime EntryUtc { get => EntryTime; set => EntryTime = value; }
        public DateTime ExitUtc { get => ExitTime; set => ExitTime = value; }
        /// <summary>
        /// Timestamp, Time() and OpenTimeUtc() all give EntryTime, never ExitTime.
        /// </summary>
        public DateTime Timestamp => EntryTime;
        /// <summary>
        /// ExitType is the writable alias of ExitKind. ExitReason, Status, GetKind() and v() read
        /// the same value, so a trade's status and its exit reason are always the same enum value.
        /// </summary>
        public TradeKind ExitType { get => ExitKind; set => ExitKind = value; }
        public TradeKind ExitReason => ExitKind;
        public TradeKind Status => ExitKind;
        /// <summary>
        /// Pnl, GetPnl() and h() are in ticks: they are PnlTicks, not PnlR or RMultiple.
        /// </summary>
        public double Pnl => PnlTicks;

        public TradeKind GetKind() => ExitKind;
        public DateTime GetEntryTime() => EntryTime;
        public DateTime GetExitTime() => ExitTime;
        public DateTime Time() => EntryTime;
        public DateTime OpenTimeUtc() => EntryTime;
        public double GetEntryPrice() => EntryPrice;
        public double GetExitPrice() => ExitPrice;
        public double GetPnl() => PnlTicks;
        public double GetPnlTicks() => PnlTicks;
        public string GetSide() => DirectionLabel;
        public double Mfe() => MfeTicks;
        public double Mae() => MaeTicks;
        public double StopPrice() => StopLoss;
        public double TargetPrice() => Target1;
        public double Score() => AggregateScore;
        public int HoldBars() => BarsHeld;
        /// <summary>
        /// Count() is the private lot count, not PositionSize or BarsHeld.
        /// </summary>
        public int Count() => Lots();
        public string Setup() => RuleName.ToString();
        /// <summary>
        /// The side is read from Target1, not from DirectionLabel: with EntryPrice 100, Target1 102
        /// gives long and 98 gives short. When Target1 equals EntryPrice, as on a new trade where
        /// both are 0, IsLong and IsShort are both false.
        /// </summary>
        public bool IsLong() => Target1 > EntryPrice;
        public bool IsShort() => Target1 < EntryPrice;
        /// <summary>
        /// Every TradeKind except Open and None counts as closed, exits of all kinds alike.
        /// </summary>
        public bool IsClosed() => ExitKind != TradeKind.Open && ExitKind != TradeKind.None;
        /// <summary>
        /// HitTarget accepts four target kinds and HitStop accepts two stop kinds, so a closed
        /// trade with any other ExitKind gives false for both.
        /// </summary>
        public bool HitTarget() => ExitKind == TradeKind.Target || ExitKind == TradeKind.Target1 || ExitKind == TradeKind.Target2 || ExitKind == TradeKind.TrailingTarget;
        public bool HitStop() => ExitKind == TradeKind.Stop || ExitKind == TradeKind.StopOut;

        // Short accessors of the trade drawing and the statistics cache.
        public TradeKind v() => ExitKind;
        /// <summary>
        /// C and c give the entry and exit times, and D and E give the entry and exit prices, so
        /// the letter's case or order picks which end of the trade is read.
        /// </summary>
        public DateTime C() => EntryTime;
        public DateTime c() => ExitTime;
        public double D() => EntryPrice;
        public double E() => ExitPrice;
        public double h() => PnlTicks;
        public string b() => DirectionLabel;
        /// <summary>
        /// a_ is separate from ExitKind, so a() and v() can give different kinds. a(DateTime)
        /// writes aTime, not EntryTime, and the overload is chosen by the argument's type.
        /// </summary>
        private TradeKind a_;
        private DateTime aTime;
        public TradeKind a() => a_;
        public void a(TradeKind value) => a_ = value;
        public void a(DateTime value) => aTime = value;
    }
}
