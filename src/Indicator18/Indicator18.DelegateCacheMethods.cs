/*
 * Holds small named functions over trade logs, rule evaluations, cluster items, session snapshots,
 * price levels, bands, footprint levels and chart drawings, plus one network version check. Each
 * member has the shape of a predicate, a key or value selector, a group accessor or a pairwise
 * comparison, so it can be passed as a delegate to LINQ or a sort. LatestByStart and
 * LatestByStart2 show the pattern: on first use they build a delegate over Instance and store it
 * in a field, and later calls reuse it. Every member but CheckForUpdate and LatestByStart(2) reads
 * only its arguments and static resources; CheckForUpdate writes the static flags _ovUpdAvailable
 * and _ovUpdChecking on Indicator18. ClosureContext holds an indicator, an alert card and an
 * active flag together.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Windows.Forms;
using TradingPlatform.BusinessLayer;
using TradingPlatform.BusinessLayer.Chart;
using TradingPlatform.BusinessLayer.Utils;

namespace Indicator18
{
    public sealed partial class Indicator18 : global::TradingPlatform.BusinessLayer.Indicator, global::TradingPlatform.BusinessLayer.IVolumeAnalysisIndicator, global::Contracts.IIndicatorHost
    {
        private sealed partial class DelegateCache
        {
            /// <summary>
            /// Reads through item.Log() with no null check, so the pair must carry a log; the Row*
            /// members down to RowLogMomentum follow the same pattern, each forwarding one value
            /// from the log half of the pair.
            /// </summary>
            internal bool RowLogIsFilled(global::App.Licensing.LogRowPair<global::Model.TradeLog, global::Contracts.RuleEvaluation> item) => item.Log().IsFilled();

            internal bool RowLogIsClosed(global::App.Licensing.LogRowPair<global::Model.TradeLog, global::Contracts.RuleEvaluation> item) => item.Log().IsClosed();

            /// <summary>
            /// RowLogPnl2 and RowLogPnl3 below read the same Pnl value, so all three give identical
            /// results for a given pair; RowLogPnlTicks and RowLogPnlTicks2 likewise share one
            /// value.
            /// </summary>
            internal double RowLogPnl(global::App.Licensing.LogRowPair<global::Model.TradeLog, global::Contracts.RuleEvaluation> item) => item.Log().Pnl;

            internal double RowLogPnlTicks(global::App.Licensing.LogRowPair<global::Model.TradeLog, global::Contracts.RuleEvaluation> item) => item.Log().PnlTicks;

            internal double RowLogPnl2(global::App.Licensing.LogRowPair<global::Model.TradeLog, global::Contracts.RuleEvaluation> item) => item.Log().Pnl;

            internal double RowLogPnl3(global::App.Licensing.LogRowPair<global::Model.TradeLog, global::Contracts.RuleEvaluation> item) => item.Log().Pnl;

            internal double RowLogPnlTicks2(global::App.Licensing.LogRowPair<global::Model.TradeLog, global::Contracts.RuleEvaluation> item) => item.Log().PnlTicks;

            /// <summary>
            /// Date drops the time of day and keeps the Kind, so entries at 09:05 and 15:40 on the
            /// same day produce equal keys and fall into one daily bucket.
            /// </summary>
            internal DateTime RowLogDate(global::App.Licensing.LogRowPair<global::Model.TradeLog, global::Contracts.RuleEvaluation> item) => item.Log().Time().Date;

            internal double RowLogEntryPrice(global::App.Licensing.LogRowPair<global::Model.TradeLog, global::Contracts.RuleEvaluation> item) => item.Log().EntryPrice;

            internal double RowLogExitPrice(global::App.Licensing.LogRowPair<global::Model.TradeLog, global::Contracts.RuleEvaluation> item) => item.Log().ExitPrice;

            internal double RowLogStopPrice(global::App.Licensing.LogRowPair<global::Model.TradeLog, global::Contracts.RuleEvaluation> item) => item.Log().StopPrice();

            internal double RowLogTargetPrice(global::App.Licensing.LogRowPair<global::Model.TradeLog, global::Contracts.RuleEvaluation> item) => item.Log().TargetPrice();

            internal double RowLogMfe(global::App.Licensing.LogRowPair<global::Model.TradeLog, global::Contracts.RuleEvaluation> item) => item.Log().Mfe();

            internal double RowLogMae(global::App.Licensing.LogRowPair<global::Model.TradeLog, global::Contracts.RuleEvaluation> item) => item.Log().Mae();

            /// <summary>
            /// HoldBars and HoldSeconds below return int, so sums over many rows add up in int
            /// arithmetic.
            /// </summary>
            internal int RowLogHoldBars(global::App.Licensing.LogRowPair<global::Model.TradeLog, global::Contracts.RuleEvaluation> item) => item.Log().HoldBars();

            internal int RowLogHoldSeconds(global::App.Licensing.LogRowPair<global::Model.TradeLog, global::Contracts.RuleEvaluation> item) => item.Log().HoldSeconds();

            internal int RowLogLots(global::App.Licensing.LogRowPair<global::Model.TradeLog, global::Contracts.RuleEvaluation> item) => item.Log().Lots();

            internal double RowLogMfeTicks(global::App.Licensing.LogRowPair<global::Model.TradeLog, global::Contracts.RuleEvaluation> item) => item.Log().MfeTicks;

            internal double RowLogMaeTicks(global::App.Licensing.LogRowPair<global::Model.TradeLog, global::Contracts.RuleEvaluation> item) => item.Log().MaeTicks;

            internal double RowLogCommission(global::App.Licensing.LogRowPair<global::Model.TradeLog, global::Contracts.RuleEvaluation> item) => item.Log().Commission();

            internal double RowLogSlippage(global::App.Licensing.LogRowPair<global::Model.TradeLog, global::Contracts.RuleEvaluation> item) => item.Log().Slippage();

            internal double RowLogScore(global::App.Licensing.LogRowPair<global::Model.TradeLog, global::Contracts.RuleEvaluation> item) => item.Log().Score();

            /// <summary>
            /// RowScore and RowWeight read the evaluation half through item.Row(); every other Row*
            /// member here reads the log half through item.Log().
            /// </summary>
            internal double RowScore(global::App.Licensing.LogRowPair<global::Model.TradeLog, global::Contracts.RuleEvaluation> item) => item.Row().Score();

            internal double RowWeight(global::App.Licensing.LogRowPair<global::Model.TradeLog, global::Contracts.RuleEvaluation> item) => item.Row().Weight();

            internal double RowLogConfidence(global::App.Licensing.LogRowPair<global::Model.TradeLog, global::Contracts.RuleEvaluation> item) => item.Log().Confidence();

            internal double RowLogRiskReward(global::App.Licensing.LogRowPair<global::Model.TradeLog, global::Contracts.RuleEvaluation> item) => item.Log().RiskReward();

            internal double RowLogQuantity(global::App.Licensing.LogRowPair<global::Model.TradeLog, global::Contracts.RuleEvaluation> item) => item.Log().Quantity();

            internal double RowLogVolatility(global::App.Licensing.LogRowPair<global::Model.TradeLog, global::Contracts.RuleEvaluation> item) => item.Log().Volatility();

            internal double RowLogDelta(global::App.Licensing.LogRowPair<global::Model.TradeLog, global::Contracts.RuleEvaluation> item) => item.Log().Delta();

            internal bool RowLogHitTarget(global::App.Licensing.LogRowPair<global::Model.TradeLog, global::Contracts.RuleEvaluation> item) => item.Log().HitTarget();

            internal bool RowLogHitStop(global::App.Licensing.LogRowPair<global::Model.TradeLog, global::Contracts.RuleEvaluation> item) => item.Log().HitStop();

            internal double RowLogAtr(global::App.Licensing.LogRowPair<global::Model.TradeLog, global::Contracts.RuleEvaluation> item) => item.Log().Atr();

            internal double RowLogSpread(global::App.Licensing.LogRowPair<global::Model.TradeLog, global::Contracts.RuleEvaluation> item) => item.Log().Spread();

            internal int RowLogSignalCount(global::App.Licensing.LogRowPair<global::Model.TradeLog, global::Contracts.RuleEvaluation> item) => item.Log().SignalCount();

            internal bool RowLogIsLong(global::App.Licensing.LogRowPair<global::Model.TradeLog, global::Contracts.RuleEvaluation> item) => item.Log().IsLong();

            internal bool RowLogIsShort(global::App.Licensing.LogRowPair<global::Model.TradeLog, global::Contracts.RuleEvaluation> item) => item.Log().IsShort();

            internal bool RowLogIsReversal(global::App.Licensing.LogRowPair<global::Model.TradeLog, global::Contracts.RuleEvaluation> item) => item.Log().IsReversal();

            internal bool RowLogIsBreakout(global::App.Licensing.LogRowPair<global::Model.TradeLog, global::Contracts.RuleEvaluation> item) => item.Log().IsBreakout();

            internal int RowLogEntryBar(global::App.Licensing.LogRowPair<global::Model.TradeLog, global::Contracts.RuleEvaluation> item) => item.Log().EntryBar();

            internal int RowLogExitBar(global::App.Licensing.LogRowPair<global::Model.TradeLog, global::Contracts.RuleEvaluation> item) => item.Log().ExitBar();

            internal int RowLogRetries(global::App.Licensing.LogRowPair<global::Model.TradeLog, global::Contracts.RuleEvaluation> item) => item.Log().Retries();

            internal int RowLogRank(global::App.Licensing.LogRowPair<global::Model.TradeLog, global::Contracts.RuleEvaluation> item) => item.Log().Rank();

            internal bool RowLogIsVetoed(global::App.Licensing.LogRowPair<global::Model.TradeLog, global::Contracts.RuleEvaluation> item) => item.Log().IsVetoed();

            internal bool RowLogIsManual(global::App.Licensing.LogRowPair<global::Model.TradeLog, global::Contracts.RuleEvaluation> item) => item.Log().IsManual();

            internal double RowLogImbalance(global::App.Licensing.LogRowPair<global::Model.TradeLog, global::Contracts.RuleEvaluation> item) => item.Log().Imbalance();

            internal double RowLogMomentum(global::App.Licensing.LogRowPair<global::Model.TradeLog, global::Contracts.RuleEvaluation> item) => item.Log().Momentum();

            /// <summary>
            /// Screens out null logs; Symbol, Time and Setup below dereference item directly and
            /// throw NullReferenceException on null.
            /// </summary>
            internal bool IsNotNull(global::Model.TradeLog item) => item != null;

            internal string Symbol(global::Model.TradeLog item) => item.Symbol;

            internal bool IsNotNull2(global::Model.TradeLog item) => item != null;

            internal DateTime Time(global::Model.TradeLog item) => item.Time();

            internal string Setup(global::Model.TradeLog item) => item.Setup();

            /// <summary>
            /// Projects each log to its day; GroupDate reads that day back from a grouping keyed by
            /// DateTime.
            /// </summary>
            internal DateTime Date(global::Model.TradeLog item) => item.Time().Date;

            internal DateTime GroupDate(IGrouping<DateTime, global::Model.TradeLog> group) => group.Key;

            internal DateTime Time2(global::Model.TradeLog item) => item.Time();

            internal string Setup2(global::Model.TradeLog item) => item.Setup();

            /// <summary>
            /// Both tests are strict, so a Pnl of exactly 0 counts as neither profit nor loss; a
            /// NaN Pnl also fails both, because every comparison with NaN is false.
            /// </summary>
            internal bool IsProfit(global::Model.TradeLog item) => item.Pnl > 0d;

            internal bool IsLoss(global::Model.TradeLog item) => item.Pnl < 0d;

            internal double Pnl(global::Model.TradeLog item) => item.Pnl;

            internal double PnlTicks(global::Model.TradeLog item) => item.PnlTicks;

            internal double Pnl2(global::Model.TradeLog item) => item.Pnl;

            internal double Pnl3(global::Model.TradeLog item) => item.Pnl;

            internal double PnlTicks2(global::Model.TradeLog item) => item.PnlTicks;

            /// <summary>
            /// True only when the log's Outcome() equals the resource value under the == operator
            /// of the type Outcome() returns.
            /// </summary>
            internal bool HasExpectedOutcome(global::Model.TradeLog item) => item.Outcome() == global::Resources.TextResources.ExpectedOutcome();

            /// <summary>
            /// Rejects null logs and setups that are null, empty or whitespace such as "  ", so
            /// Setup3 below can read Setup() from every log that passes.
            /// </summary>
            internal bool HasSetup(global::Model.TradeLog item) => item != null && !string.IsNullOrWhiteSpace(item.Setup());

            internal string Setup3(global::Model.TradeLog item) => item.Setup();

            internal string GroupSetup(IGrouping<string, global::Model.TradeLog> group) => group.Key;

            /// <summary>
            /// Groups produced by GroupBy always hold at least one element, so First() does not
            /// throw on them; it returns the earliest element in source order.
            /// </summary>
            internal global::Model.TradeLog GroupFirstRecord(IGrouping<string, global::Model.TradeLog> group) => group.First();

            /// <summary>
            /// Checks both the evaluation and its Trade(); TradeTime and TradeCount below call
            /// Trade() without that check.
            /// </summary>
            internal bool HasTrade(global::Contracts.RuleEvaluation item) => item != null && item.Trade() != null;

            internal DateTime TradeTime(global::Contracts.RuleEvaluation item) => item.Trade().Time();

            internal int TradeCount(global::Contracts.RuleEvaluation item) => item.Trade().Count();

            /// <summary>
            /// The explicit cast turns the Outcome() value into an int, so it can be compared or
            /// summed as a number.
            /// </summary>
            internal int OutcomeValue(global::Contracts.RuleEvaluation item) => (int)item.Outcome();

            /// <summary>
            /// Builds a composite key from VetoReason and AuditMode; GroupBy merges two items only
            /// when VetoAuditPair's Equals and GetHashCode treat their keys as equal.
            /// </summary>
            internal global::App.Licensing.VetoAuditPair<string, string> ReasonModeKey(Indicator18.ClusterItem item) => new global::App.Licensing.VetoAuditPair<string, string>(item.VetoReason, item.AuditMode());

            /// <summary>
            /// GroupCount, GroupReason and GroupMode read the size and the key parts back from a
            /// grouping built with ReasonModeKey.
            /// </summary>
            internal int GroupCount(IGrouping<global::App.Licensing.VetoAuditPair<string, string>, Indicator18.ClusterItem> group) => group.Count();

            internal string GroupReason(IGrouping<global::App.Licensing.VetoAuditPair<string, string>, Indicator18.ClusterItem> group) => group.Key.VetoReason();

            internal string GroupMode(IGrouping<global::App.Licensing.VetoAuditPair<string, string>, Indicator18.ClusterItem> group) => group.Key.AuditMode();

            /// <summary>
            /// Adds Subtype to the reason-and-mode key, so items that agree on reason and mode but
            /// differ in Subtype land in separate groups.
            /// </summary>
            internal global::App.Licensing.VetoAuditSubtype<string, string, string> ReasonModeSubtypeKey(Indicator18.ClusterItem item) => new global::App.Licensing.VetoAuditSubtype<string, string, string>(item.VetoReason, item.AuditMode(), item.Subtype());

            internal int GroupCount(IGrouping<global::App.Licensing.VetoAuditSubtype<string, string, string>, Indicator18.ClusterItem> group) => group.Count();

            internal string GroupReason(IGrouping<global::App.Licensing.VetoAuditSubtype<string, string, string>, Indicator18.ClusterItem> group) => group.Key.VetoReason();

            internal string GroupMode(IGrouping<global::App.Licensing.VetoAuditSubtype<string, string, string>, Indicator18.ClusterItem> group) => group.Key.AuditMode();

            internal string GroupSubtype(IGrouping<global::App.Licensing.VetoAuditSubtype<string, string, string>, Indicator18.ClusterItem> group) => group.Key.Subtype();

            /// <summary>
            /// Keys on reason, mode, FiveMinAssist and OneMinExec, leaving Subtype out.
            /// </summary>
            internal global::App.Licensing.VetoAuditAssist<string, string, string, string> ReasonModeAssistKey(Indicator18.ClusterItem item) => new global::App.Licensing.VetoAuditAssist<string, string, string, string>(item.VetoReason, item.AuditMode(), item.FiveMinAssist(), item.OneMinExec());

            internal int GroupCount(IGrouping<global::App.Licensing.VetoAuditAssist<string, string, string, string>, Indicator18.ClusterItem> group) => group.Count();

            internal string GroupReason(IGrouping<global::App.Licensing.VetoAuditAssist<string, string, string, string>, Indicator18.ClusterItem> group) => group.Key.VetoReason();

            internal string GroupMode(IGrouping<global::App.Licensing.VetoAuditAssist<string, string, string, string>, Indicator18.ClusterItem> group) => group.Key.AuditMode();

            internal string GroupFiveMinAssist(IGrouping<global::App.Licensing.VetoAuditAssist<string, string, string, string>, Indicator18.ClusterItem> group) => group.Key.FiveMinAssist();

            internal string GroupOneMinExec(IGrouping<global::App.Licensing.VetoAuditAssist<string, string, string, string>, Indicator18.ClusterItem> group) => group.Key.OneMinExec();

            /// <summary>
            /// Widest key of the four: reason, mode, Subtype, FiveMinAssist and OneMinExec; the
            /// accessors that follow read each part back.
            /// </summary>
            internal global::App.Licensing.VetoAuditSubtypeAssist<string, string, string, string, string> ReasonModeSubtypeAssistKey(Indicator18.ClusterItem item) => new global::App.Licensing.VetoAuditSubtypeAssist<string, string, string, string, string>(item.VetoReason, item.AuditMode(), item.Subtype(), item.FiveMinAssist(), item.OneMinExec());

            internal int GroupCount(IGrouping<global::App.Licensing.VetoAuditSubtypeAssist<string, string, string, string, string>, Indicator18.ClusterItem> group) => group.Count();

            internal string GroupReason(IGrouping<global::App.Licensing.VetoAuditSubtypeAssist<string, string, string, string, string>, Indicator18.ClusterItem> group) => group.Key.VetoReason();

            internal string GroupMode(IGrouping<global::App.Licensing.VetoAuditSubtypeAssist<string, string, string, string, string>, Indicator18.ClusterItem> group) => group.Key.AuditMode();

            internal string GroupSubtype(IGrouping<global::App.Licensing.VetoAuditSubtypeAssist<string, string, string, string, string>, Indicator18.ClusterItem> group) => group.Key.Subtype();

            internal string GroupFiveMinAssist(IGrouping<global::App.Licensing.VetoAuditSubtypeAssist<string, string, string, string, string>, Indicator18.ClusterItem> group) => group.Key.FiveMinAssist();

            internal string GroupOneMinExec(IGrouping<global::App.Licensing.VetoAuditSubtypeAssist<string, string, string, string, string>, Indicator18.ClusterItem> group) => group.Key.OneMinExec();

            /// <summary>
            /// Inclusive at zero, so 0 passes; IsPositive and IsNegative below are strict, so 0.0
            /// fails both.
            /// </summary>
            internal bool IsNonNegative(int value) => value >= 0;

            internal bool IsPositive(double value) => value > 0d;

            internal bool IsNegative(double value) => value < 0d;

            internal bool HasSetup2(global::Model.TradeLog item) => item != null && !string.IsNullOrWhiteSpace(item.Setup());

            internal string Setup4(global::Model.TradeLog item) => item.Setup();

            internal string GroupSetup2(IGrouping<string, global::Model.TradeLog> group) => group.Key;

            internal global::Model.TradeLog GroupFirstRecord2(IGrouping<string, global::Model.TradeLog> group) => group.First();

            internal bool HasTrade2(global::Contracts.RuleEvaluation item) => item != null && item.Trade() != null;

            /// <summary>
            /// Overload for ClusterItem; Time, Reason and the Pnl readers below dereference item
            /// without a null check.
            /// </summary>
            internal bool IsNotNull(Indicator18.ClusterItem item) => item != null;

            internal DateTime Time(Indicator18.ClusterItem item) => item.Time();

            internal string Reason(Indicator18.ClusterItem item) => item.VetoReason;

            /// <summary>
            /// Strict tests again: a ClusterItem with Pnl() of 0 is neither loss nor profit, and
            /// the numbered variants below apply the same rules.
            /// </summary>
            internal bool IsLoss(Indicator18.ClusterItem item) => item.Pnl() < 0d;

            internal bool IsProfit(Indicator18.ClusterItem item) => item.Pnl() > 0d;

            internal double Pnl(Indicator18.ClusterItem item) => item.Pnl();

            internal double PnlTicks(Indicator18.ClusterItem item) => item.PnlTicks();

            internal double Pnl2(Indicator18.ClusterItem item) => item.Pnl();

            internal DateTime Time2(Indicator18.ClusterItem item) => item.Time();

            internal DateTime Time3(Indicator18.ClusterItem item) => item.Time();

            /// <summary>
            /// Truncates Time() to midnight of its day, the same way Date does for TradeLog.
            /// </summary>
            internal DateTime Date(Indicator18.ClusterItem item) => item.Time().Date;

            internal bool IsLoss2(Indicator18.ClusterItem item) => item.Pnl() < 0d;

            internal bool IsProfit2(Indicator18.ClusterItem item) => item.Pnl() > 0d;

            internal double Pnl3(Indicator18.ClusterItem item) => item.Pnl();

            internal double PnlTicks2(Indicator18.ClusterItem item) => item.PnlTicks();

            internal double Pnl4(Indicator18.ClusterItem item) => item.Pnl();

            internal DateTime Time4(Indicator18.ClusterItem item) => item.Time();

            internal DateTime Time5(Indicator18.ClusterItem item) => item.Time();

            internal DateTime Date2(Indicator18.ClusterItem item) => item.Time().Date;

            internal bool IsLoss3(Indicator18.ClusterItem item) => item.Pnl() < 0d;

            internal bool IsProfit3(Indicator18.ClusterItem item) => item.Pnl() > 0d;

            internal double Pnl5(Indicator18.ClusterItem item) => item.Pnl();

            internal double PnlTicks3(Indicator18.ClusterItem item) => item.PnlTicks();

            internal double Pnl6(Indicator18.ClusterItem item) => item.Pnl();

            internal DateTime Time6(Indicator18.ClusterItem item) => item.Time();

            internal DateTime Time7(Indicator18.ClusterItem item) => item.Time();

            internal DateTime Date3(Indicator18.ClusterItem item) => item.Time().Date;

            /// <summary>
            /// Ascending by price key; double.CompareTo places NaN before every number, so keys
            /// 101.25, NaN and 100.5 sort as NaN, 100.5, 101.25.
            /// </summary>
            internal int CompareByPrice(KeyValuePair<double, global::TradingPlatform.BusinessLayer.VolumeAnalysisItem> left, KeyValuePair<double, global::TradingPlatform.BusinessLayer.VolumeAnalysisItem> right) => left.Key.CompareTo(right.Key);

            internal int CompareByPrice2(KeyValuePair<double, global::TradingPlatform.BusinessLayer.VolumeAnalysisItem> left, KeyValuePair<double, global::TradingPlatform.BusinessLayer.VolumeAnalysisItem> right) => left.Key.CompareTo(right.Key);

            internal int CompareByPrice3(KeyValuePair<double, global::TradingPlatform.BusinessLayer.VolumeAnalysisItem> left, KeyValuePair<double, global::TradingPlatform.BusinessLayer.VolumeAnalysisItem> right) => left.Key.CompareTo(right.Key);

            /// <summary>
            /// Forwards IsFlagged() and Score() from the evaluation; neither method checks item for
            /// null.
            /// </summary>
            internal bool IsFlagged(global::Contracts.RuleEvaluation item) => item.IsFlagged();

            internal double Score(global::Contracts.RuleEvaluation item) => item.Score();

            internal double Score2(global::Contracts.RuleEvaluation item) => item.Score();

            /// <summary>
            /// Throws on null text; IsNotBlank below rejects null, empty and whitespace-only text.
            /// </summary>
            internal string TrimText(string text) => text.Trim();

            internal bool IsNotBlank(string text) => !string.IsNullOrWhiteSpace(text);

            internal int CompareByPrice4(KeyValuePair<double, global::TradingPlatform.BusinessLayer.VolumeAnalysisItem> left, KeyValuePair<double, global::TradingPlatform.BusinessLayer.VolumeAnalysisItem> right) => left.Key.CompareTo(right.Key);

            /// <summary>
            /// Lowest price first.
            /// </summary>
            internal int CompareByPrice(global::Trading.AlertSettings left, global::Trading.AlertSettings right) => left.Price.CompareTo(right.Price);

            /// <summary>
            /// Arguments are swapped, so larger Right values come first: Right 3 and Right 7 sort
            /// as 7, 3.
            /// </summary>
            internal int CompareByRightDescending(global::Trading.AlertTemplate left, global::Trading.AlertTemplate right) => right.Right.CompareTo(left.Right);

            internal string Message(global::Trading.AlertSettings item) => item.Message;

            /// <summary>
            /// Rejects only null and "", so a message of a single space passes here but would fail
            /// IsNotBlank.
            /// </summary>
            internal bool IsNotEmpty(string text) => !string.IsNullOrEmpty(text);

            internal double Right(global::Trading.AlertTemplate item) => item.Right;

            /// <summary>
            /// Time and IsNotNull overloads for SessionSnapshot start here; Time reads the property
            /// directly and throws on a null snapshot.
            /// </summary>
            internal DateTime Time(global::Model.SessionSnapshot item) => item.Time;

            internal bool IsNotNull(global::Model.SessionSnapshot item) => item != null;

            /// <summary>
            /// Null, empty and whitespace labels all map to the UnknownLabel resource text, so a
            /// grouping by this key puts every unlabeled snapshot in one group.
            /// </summary>
            internal string LabelOrDefault(global::Model.SessionSnapshot item) => string.IsNullOrWhiteSpace(item.Label) ? global::Resources.TextResources.UnknownLabel() : item.Label;

            /// <summary>
            /// GroupCount and GroupKey read size and key from a string-keyed snapshot grouping;
            /// GroupKey2 returns the same key.
            /// </summary>
            internal int GroupCount(IGrouping<string, global::Model.SessionSnapshot> group) => group.Count();

            internal string GroupKey(IGrouping<string, global::Model.SessionSnapshot> group) => group.Key;

            internal string GroupKey2(IGrouping<string, global::Model.SessionSnapshot> group) => group.Key;

            internal bool IsNotNull2(global::Model.SessionSnapshot item) => item != null;

            internal double Pnl(global::Model.SessionSnapshot item) => item.Pnl;

            internal bool IsNotNull3(global::Model.SessionSnapshot item) => item != null;

            /// <summary>
            /// Same fallback rule as LabelOrDefault, but applied to Category with the
            /// UnknownCategory text.
            /// </summary>
            internal string CategoryOrDefault(global::Model.SessionSnapshot item) => string.IsNullOrWhiteSpace(item.Category) ? global::Resources.TextResources.UnknownCategory() : item.Category;

            internal int GroupCount2(IGrouping<string, global::Model.SessionSnapshot> group) => group.Count();

            internal string GroupKey3(IGrouping<string, global::Model.SessionSnapshot> group) => group.Key;

            internal string GroupKey4(IGrouping<string, global::Model.SessionSnapshot> group) => group.Key;

            internal double Weight(global::Model.SessionSnapshot item) => item.Weight;

            /// <summary>
            /// Ascending by Time; CompareByTime2 and CompareByTime3 order PowerTradeEvent values
            /// identically.
            /// </summary>
            internal int CompareByTime(Indicator18.PowerTradeEvent left, Indicator18.PowerTradeEvent right) => left.Time.CompareTo(right.Time);

            internal int CompareByTime2(Indicator18.PowerTradeEvent left, Indicator18.PowerTradeEvent right) => left.Time.CompareTo(right.Time);

            internal int CompareByTime3(Indicator18.PowerTradeEvent left, Indicator18.PowerTradeEvent right) => left.Time.CompareTo(right.Time);

            /// <summary>
            /// Arguments are swapped, so the largest Value comes first.
            /// </summary>
            internal int CompareByValueDescending(global::App.Planning.Measurement left, global::App.Planning.Measurement right) => right.Value.CompareTo(left.Value);

            /// <summary>
            /// Requires a non-null record of kind Centered with Strength at or above 0.55: 0.55
            /// passes, 0.549 fails.
            /// </summary>
            internal bool IsStrongCentered(global::Model.TradeRecord item) => item != null && item.Kind == global::Model.BandKind.Centered && item.Strength >= 0.55;

            internal DateTime Time(global::Trading.OrderRequest item) => item.Time;

            internal DateTime Time2(global::Trading.OrderRequest item) => item.Time;

            /// <summary>
            /// Joins the time formatted with the DateTimeFormat resource, the Separator resource
            /// and CompactSummary of the account with RP_VK_SHIFT; with no format provider given,
            /// ToString uses the current culture.
            /// </summary>
            internal string DescribeOrder(global::Trading.OrderRequest item) => item.Time.ToString(global::Resources.TextResources.DateTimeFormat()) + global::Resources.TextResources.Separator() + Indicator18.CompactSummary(item.Account, RP_VK_SHIFT);

            /// <summary>
            /// Descending by price key: 4500.25 sorts ahead of 4499.75.
            /// </summary>
            internal int CompareByPriceDescending(KeyValuePair<double, int> left, KeyValuePair<double, int> right) => right.Key.CompareTo(left.Key);

            /// <summary>
            /// Returns its argument unchanged, which fits a selector slot where each value serves
            /// as its own key.
            /// </summary>
            internal long Identity(long value) => value;

            /// <summary>
            /// Runs a blocking version check; the static _ovUpdAvailable flag becomes true only
            /// when the fetched version is newer, and this method never sets it back to false.
            /// </summary>
            internal void CheckForUpdate()
            {
                // Any failure, including an HTTP error, a timeout or a regex error, ends in the
                // empty catch and leaves _ovUpdAvailable as it was.
                try
                {
                    // A new HttpClient is created for each call and disposed by the using block;
                    // the Timeout ends a request that runs longer than 5 seconds.
                    using (HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(5d) })
                    {
                        // GetAwaiter().GetResult() blocks the calling thread until the page
                        // arrives or the request fails, for up to the 5-second timeout.
                        string page = client.GetStringAsync(global::Resources.TextResources.UpdateCheckUrl()).GetAwaiter().GetResult();
                        // The version text is taken from the first capture group of the
                        // VersionPattern resource, so that pattern must contain at least one
                        // group.
                        System.Text.RegularExpressions.Match match = System.Text.RegularExpressions.Regex.Match(page, global::Resources.TextResources.VersionPattern());
                        // Sets the flag only on a successful match whose captured version
                        // OvVersionNewer judges newer than CurrentVersion.
                        if (match.Success && Indicator18.OvVersionNewer(match.Groups[1].Value, global::Resources.TextResources.CurrentVersion()))
                        {
                            Indicator18._ovUpdAvailable = true;
                        }
                    }
                }
                catch
                {
                }
                finally
                {
                    // Runs on success, on failure and after a caught exception, so _ovUpdChecking
                    // is cleared on every path out of the method.
                    Indicator18._ovUpdChecking = false;
                }
            }

            /// <summary>
            /// Ordinal comparison, so the prefix must match case and characters exactly; a null
            /// text throws.
            /// </summary>
            internal bool StartsWithPrefix(string text) => text.StartsWith(global::Resources.TextResources.Prefix(), StringComparison.Ordinal);

            internal int Identity(int value) => value;

            /// <summary>
            /// PairKey and PairValue split a KeyValuePair&lt;int, IndicatorState&gt;, which fits a
            /// key selector and an element selector such as those ToDictionary takes.
            /// </summary>
            internal int PairKey(KeyValuePair<int, global::App.Planning.IndicatorState> pair) => pair.Key;

            internal global::App.Planning.IndicatorState PairValue(KeyValuePair<int, global::App.Planning.IndicatorState> pair) => pair.Value;

            internal DateTime Time2(global::Model.SessionSnapshot item) => item.Time;

            internal DateTime Time3(global::Model.SessionSnapshot item) => item.Time;

            /// <summary>
            /// A null snapshot yields 0 rather than throwing; the other OrZero readers below follow
            /// the same rule.
            /// </summary>
            internal double GainOrZero(global::Model.SessionSnapshot item) => item != null ? item.Gain : 0d;

            internal DateTime Time4(global::Model.SessionSnapshot item) => item.Time;

            internal DateTime Time5(global::Model.SessionSnapshot item) => item.Time;

            internal DateTime Time6(global::Model.SessionSnapshot item) => item.Time;

            internal DateTime Time7(global::Model.SessionSnapshot item) => item.Time;

            internal DateTime Time8(global::Model.SessionSnapshot item) => item.Time;

            internal DateTime Time9(global::Model.SessionSnapshot item) => item.Time;

            /// <summary>
            /// A range counts as having an end only when it is non-null and Item2 is not
            /// DateTime.MinValue, so MinValue marks an open range.
            /// </summary>
            internal bool HasEnd(Tuple<DateTime, DateTime, string> range) => range != null && range.Item2 != DateTime.MinValue;

            internal DateTime End(Tuple<DateTime, DateTime, string> range) => range.Item2;

            /// <summary>
            /// Sorts the group by start (Item1) descending and takes the head, so starts of 09:30
            /// and 10:15 return the 10:15 range; OrderByDescending is stable, so among equal starts
            /// the first in source order wins.
            /// </summary>
            internal Tuple<DateTime, DateTime, string> LatestByStart(IGrouping<DateTime, Tuple<DateTime, DateTime, string>> group) => group.OrderByDescending(OpenTimeKeySelector ?? (OpenTimeKeySelector = new Func<Tuple<DateTime, DateTime, string>, DateTime>(Instance.Start))).First();

            internal DateTime Start(Tuple<DateTime, DateTime, string> range) => range.Item1;

            internal DateTime End2(Tuple<DateTime, DateTime, string> range) => range.Item2;

            internal DateTime Start2(Tuple<DateTime, DateTime, string> range) => range.Item1;

            internal DateTime End3(Tuple<DateTime, DateTime, string> range) => range.Item2;

            /// <summary>
            /// Builds its selector from Start3, which also reads Item1, so for the same group it
            /// returns the same range as LatestByStart; its delegate is stored in
            /// CloseTimeKeySelector.
            /// </summary>
            internal Tuple<DateTime, DateTime, string> LatestByStart2(IGrouping<DateTime, Tuple<DateTime, DateTime, string>> group) => group.OrderByDescending(CloseTimeKeySelector ?? (CloseTimeKeySelector = new Func<Tuple<DateTime, DateTime, string>, DateTime>(Instance.Start3))).First();

            internal DateTime Start3(Tuple<DateTime, DateTime, string> range) => range.Item1;

            internal DateTime Start4(Tuple<DateTime, DateTime, string> range) => range.Item1;

            internal bool IsNotNull4(global::Model.SessionSnapshot item) => item != null;

            internal DateTime Time10(global::Model.SessionSnapshot item) => item.Time;

            /// <summary>
            /// Reads Item5 of the snapshot tuple; SnapshotTime and SnapshotTime2 read Item1.Time
            /// and throw when Item1 is null.
            /// </summary>
            internal double Metric(Tuple<global::Model.SessionSnapshot, double, double, double, double> entry) => entry.Item5;

            internal DateTime SnapshotTime(Tuple<global::Model.SessionSnapshot, double, double, double, double> entry) => entry.Item1.Time;

            internal DateTime SnapshotTime2(Tuple<global::Model.SessionSnapshot, double, double, double, double> entry) => entry.Item1.Time;

            internal DateTime Time11(global::Model.SessionSnapshot item) => item.Time;

            internal DateTime End4(Tuple<DateTime, DateTime, string> range) => range.Item2;

            internal DateTime Start5(Tuple<DateTime, DateTime, string> range) => range.Item1;

            internal DateTime Time12(global::Model.SessionSnapshot item) => item.Time;

            internal DateTime Time13(global::Model.SessionSnapshot item) => item.Time;

            internal DateTime End5(Tuple<DateTime, DateTime, string> range) => range.Item2;

            internal DateTime Start6(Tuple<DateTime, DateTime, string> range) => range.Item1;

            /// <summary>
            /// IsLong and IsShort are complements, so each ScoredEntry satisfies exactly one of
            /// them.
            /// </summary>
            internal bool IsLong(global::Trading.ScoredEntry item) => item.IsLong;

            internal double Score(global::Trading.ScoredEntry item) => item.Score;

            /// <summary>
            /// Reads the time through Snapshot, so an entry with a null Snapshot throws here.
            /// </summary>
            internal DateTime Time(global::Trading.ScoredEntry item) => item.Snapshot.Time;

            internal bool IsShort(global::Trading.ScoredEntry item) => !item.IsLong;

            internal double Score2(global::Trading.ScoredEntry item) => item.Score;

            internal DateTime Time2(global::Trading.ScoredEntry item) => item.Snapshot.Time;

            internal DateTime Time14(global::Model.SessionSnapshot item) => item.Time;

            internal DateTime Time15(global::Model.SessionSnapshot item) => item.Time;

            internal DateTime Time16(global::Model.SessionSnapshot item) => item.Time;

            internal double Score3(global::Trading.ScoredEntry item) => item.Score;

            internal double Weight(global::Trading.ScoredEntry item) => item.Weight;

            internal DateTime Time3(global::Trading.ScoredEntry item) => item.Snapshot.Time;

            internal DateTime Time17(global::Model.SessionSnapshot item) => item.Time;

            internal DateTime Time18(global::Model.SessionSnapshot item) => item.Time;

            internal DateTime Time19(global::Model.SessionSnapshot item) => item.Time;

            /// <summary>
            /// Extracts the DateTime key from a dictionary entry; the overloads below do the same
            /// for other value types.
            /// </summary>
            internal DateTime PairKey(KeyValuePair<DateTime, global::Model.SessionTracker> pair) => pair.Key;

            internal DateTime Time20(global::Model.SessionSnapshot item) => item.Time;

            internal DateTime Time21(global::Model.SessionSnapshot item) => item.Time;

            internal DateTime Time22(global::Model.SessionSnapshot item) => item.Time;

            internal DateTime PairKey(KeyValuePair<DateTime, HashSet<double>> pair) => pair.Key;

            internal DateTime Identity(DateTime value) => value;

            internal double PairKey(KeyValuePair<double, double> pair) => pair.Key;

            internal double Identity(double value) => value;

            /// <summary>
            /// LvnLevel accessors start here: price, bounds, depth and strength, each read straight
            /// from the level.
            /// </summary>
            internal double Price(global::Model.LvnLevel item) => item.Price;

            internal double Identity2(double value) => value;

            internal double Price2(global::Model.LvnLevel item) => item.Price;

            internal double Price3(global::Model.LvnLevel item) => item.Price;

            internal double Low(global::Model.LvnLevel item) => item.Low;

            internal double High(global::Model.LvnLevel item) => item.High;

            internal double Depth(global::Model.LvnLevel item) => item.Depth;

            /// <summary>
            /// True only when Kind is PocketKind.Single; IsComposite below tests LvnPocket for
            /// Composite.
            /// </summary>
            internal bool IsSingle(global::Model.LvnLevel item) => item.Kind == global::Model.PocketKind.Single;

            internal double Strength(global::Model.LvnLevel item) => item.Strength;

            internal double Center(global::Model.LvnPocket item) => item.Center;

            internal double Low(global::Model.LvnPocket item) => item.Low;

            internal double High(global::Model.LvnPocket item) => item.High;

            internal double Depth(global::Model.LvnPocket item) => item.Depth;

            internal double Low2(global::Model.LvnPocket item) => item.Low;

            internal double High2(global::Model.LvnPocket item) => item.High;

            internal double Low3(global::Model.LvnPocket item) => item.Low;

            internal double High3(global::Model.LvnPocket item) => item.High;

            /// <summary>
            /// Keeps the count at 1 or above: a count of 0 or -2 yields 1 and a count of 4 stays 4,
            /// so a division by it is never by zero.
            /// </summary>
            internal int LevelCountAtLeastOne(global::Model.LvnPocket item) => Math.Max(1, item.LevelCount);

            internal double Depth2(global::Model.LvnPocket item) => item.Depth;

            internal bool IsComposite(global::Model.LvnPocket item) => item.Kind == global::Model.PocketKind.Composite;

            internal bool IsNotNull5(global::Model.SessionSnapshot item) => item != null;

            internal DateTime Time23(global::Model.SessionSnapshot item) => item.Time;

            internal double Identity3(double value) => value;

            internal bool IsPositive2(double value) => value > 0d;

            internal double Identity4(double value) => value;

            internal bool IsPositive3(double value) => value > 0d;

            internal double Identity5(double value) => value;

            internal bool IsNotNull6(global::Model.SessionSnapshot item) => item != null;

            internal bool IsPositive4(double value) => value > 0d;

            internal double Identity6(double value) => value;

            internal bool IsNotNull7(global::Model.SessionSnapshot item) => item != null;

            /// <summary>
            /// Same floor as LevelCountAtLeastOne, applied to Samples and returned as a double: 0
            /// becomes 1.0.
            /// </summary>
            internal double SamplesAtLeastOne(global::Model.SessionSnapshot item) => Math.Max(1, item.Samples);

            internal double Identity7(double value) => value;

            internal double Identity8(double value) => value;

            internal double GainOrZero2(global::Model.SessionSnapshot item) => item != null ? item.Gain : 0d;

            internal double LossOrZero(global::Model.SessionSnapshot item) => item != null ? item.Loss : 0d;

            internal double DrawdownOrZero(global::Model.SessionSnapshot item) => item != null ? item.Drawdown : 0d;

            internal double RunUpOrZero(global::Model.SessionSnapshot item) => item != null ? item.RunUp : 0d;

            internal double PnlOrZero(global::Model.SessionSnapshot item) => item != null ? item.Pnl : 0d;

            internal bool IsNotNull8(global::Model.SessionSnapshot item) => item != null;

            /// <summary>
            /// Falls back to the UnknownSession text for null, empty or whitespace session names.
            /// </summary>
            internal string SessionNameOrDefault(global::Model.SessionSnapshot item) => string.IsNullOrWhiteSpace(item.SessionName) ? global::Resources.TextResources.UnknownSession() : item.SessionName;

            internal int GroupCount3(IGrouping<string, global::Model.SessionSnapshot> group) => group.Count();

            internal string GroupKey5(IGrouping<string, global::Model.SessionSnapshot> group) => group.Key;

            internal string GroupKey6(IGrouping<string, global::Model.SessionSnapshot> group) => group.Key;

            internal bool IsNotNull9(global::Model.SessionSnapshot item) => item != null;

            /// <summary>
            /// Missing sources take the UnknownLabel text, the same text LabelOrDefault uses for
            /// missing labels.
            /// </summary>
            internal string SourceOrDefault(global::Model.SessionSnapshot item) => string.IsNullOrWhiteSpace(item.Source) ? global::Resources.TextResources.UnknownLabel() : item.Source;

            internal int GroupCount4(IGrouping<string, global::Model.SessionSnapshot> group) => group.Count();

            internal string GroupKey7(IGrouping<string, global::Model.SessionSnapshot> group) => group.Key;

            internal string GroupKey8(IGrouping<string, global::Model.SessionSnapshot> group) => group.Key;

            internal bool IsNotNull10(global::Model.SessionSnapshot item) => item != null;

            internal string LabelOrDefault2(global::Model.SessionSnapshot item) => string.IsNullOrWhiteSpace(item.Label) ? global::Resources.TextResources.UnknownLabel() : item.Label;

            internal int GroupCount5(IGrouping<string, global::Model.SessionSnapshot> group) => group.Count();

            internal string GroupKey9(IGrouping<string, global::Model.SessionSnapshot> group) => group.Key;

            internal string GroupKey10(IGrouping<string, global::Model.SessionSnapshot> group) => group.Key;

            internal bool IsNotNull11(global::Model.SessionSnapshot item) => item != null;

            internal string CategoryOrDefault2(global::Model.SessionSnapshot item) => string.IsNullOrWhiteSpace(item.Category) ? global::Resources.TextResources.UnknownCategory() : item.Category;

            internal int GroupCount6(IGrouping<string, global::Model.SessionSnapshot> group) => group.Count();

            internal string GroupKey11(IGrouping<string, global::Model.SessionSnapshot> group) => group.Key;

            internal string GroupKey12(IGrouping<string, global::Model.SessionSnapshot> group) => group.Key;

            internal bool IsPositive5(double value) => value > 0d;

            /// <summary>
            /// Clamps negative volume to 0: -5 gives 0 and 12 stays 12; Math.Max returns NaN when
            /// Volume is NaN.
            /// </summary>
            internal double VolumeOrZero(global::Model.PriceBin item) => Math.Max(0d, item.Volume);

            /// <summary>
            /// Takes the magnitude of delta, so -8 and 8 both give 8.
            /// </summary>
            internal double AbsDelta(global::Model.PriceBin item) => Math.Abs(item.Delta);

            internal double VolumeOrZero2(global::Model.PriceBin item) => Math.Max(0d, item.Volume);

            internal double AbsDelta2(global::Model.PriceBin item) => Math.Abs(item.Delta);

            /// <summary>
            /// Ascending by Low, so the lowest band comes first.
            /// </summary>
            internal int CompareByLow(global::Model.TradeRecord left, global::Model.TradeRecord right) => left.Low.CompareTo(right.Low);

            /// <summary>
            /// Ascending Y; in System.Drawing coordinates Y grows downward, so points sort from top
            /// to bottom.
            /// </summary>
            internal int CompareByY(System.Drawing.Point left, System.Drawing.Point right) => left.Y.CompareTo(right.Y);

            internal int CompareByY2(System.Drawing.Point left, System.Drawing.Point right) => left.Y.CompareTo(right.Y);

            internal int CompareByY3(System.Drawing.Point left, System.Drawing.Point right) => left.Y.CompareTo(right.Y);

            internal DateTime Time24(global::Model.SessionSnapshot item) => item.Time;

            internal DateTime Identity2(DateTime value) => value;

            internal DateTime Time25(global::Model.SessionSnapshot item) => item.Time;

            /// <summary>
            /// Rejects null before reading Kind; IsLower below reads Kind without that check.
            /// </summary>
            internal bool IsFull(global::Model.TradeRecord item) => item != null && item.Kind == global::Model.BandKind.Full;

            internal double Strength(global::Model.TradeRecord item) => item.Strength;

            internal bool IsLower(global::Model.TradeRecord item) => item.Kind == global::Model.BandKind.Lower;

            internal double Strength2(global::Model.TradeRecord item) => item.Strength;

            /// <summary>
            /// Accepts every record, null included.
            /// </summary>
            internal bool Always(global::Model.TradeRecord item) => true;

            internal bool IsNotNull(global::Model.TradeRecord item) => item != null;

            /// <summary>
            /// The sort priority comes from ResolveCompositeBandDisplayPriority and depends on Kind
            /// alone.
            /// </summary>
            internal double DisplayPriority(global::Model.TradeRecord item) => Indicator18.ResolveCompositeBandDisplayPriority(item.Kind);

            internal double Low(global::Model.TradeRecord item) => item.Low;

            /// <summary>
            /// Inclusive test, so a zero-width band with High equal to Low passes; a NaN bound
            /// fails, since comparisons with NaN are false.
            /// </summary>
            internal bool IsValidRange(global::Model.TradeRecord item) => item != null && item.High >= item.Low;

            internal global::Model.BandKind Kind(global::Model.TradeRecord item) => item.Kind;

            internal double Low2(global::Model.TradeRecord item) => item.Low;

            /// <summary>
            /// PositionSnapshot readers: IsNotNull filters nulls, and the readers after it
            /// dereference item directly.
            /// </summary>
            internal bool IsNotNull(global::Trading.PositionSnapshot item) => item != null;

            internal DateTime Time(global::Trading.PositionSnapshot item) => item.Time;

            internal bool IsNotNull2(global::Trading.PositionSnapshot item) => item != null;

            internal DateTime Time2(global::Trading.PositionSnapshot item) => item.Time;

            internal double EntryPrice(global::Trading.PositionSnapshot item) => item.EntryPrice;

            internal double StopPrice(global::Trading.PositionSnapshot item) => item.StopPrice;

            internal double TakePrice(global::Trading.PositionSnapshot item) => item.TakePrice;

            /// <summary>
            /// Swapped arguments give descending order of long values.
            /// </summary>
            internal int CompareDescending(long left, long right) => right.CompareTo(left);

            /// <summary>
            /// Largest volume first; the numbered variants and the LevelSnapshot2 overload order
            /// the same way.
            /// </summary>
            internal int CompareByVolumeDescending(Indicator18.FootprintLevel left, Indicator18.FootprintLevel right) => right.Volume.CompareTo(left.Volume);

            internal int CompareByPrice(Indicator18.PriceBucket left, Indicator18.PriceBucket right) => left.Price.CompareTo(right.Price);

            internal int CompareByPrice2(Indicator18.PriceBucket left, Indicator18.PriceBucket right) => left.Price.CompareTo(right.Price);

            internal int CompareByPrice3(Indicator18.PriceBucket left, Indicator18.PriceBucket right) => left.Price.CompareTo(right.Price);

            internal int CompareByVolumeDescending(Indicator18.LevelSnapshot2 left, Indicator18.LevelSnapshot2 right) => right.Volume.CompareTo(left.Volume);

            internal int CompareByVolumeDescending2(Indicator18.FootprintLevel left, Indicator18.FootprintLevel right) => right.Volume.CompareTo(left.Volume);

            /// <summary>
            /// Most trades first.
            /// </summary>
            internal int CompareByTradesDescending(Indicator18.FootprintLevel left, Indicator18.FootprintLevel right) => right.Trades.CompareTo(left.Trades);

            /// <summary>
            /// Highest Maximum first.
            /// </summary>
            internal int CompareByMaximumDescending(Indicator18.PowerTradeEvent left, Indicator18.PowerTradeEvent right) => right.Maximum.CompareTo(left.Maximum);

            /// <summary>
            /// Orders pairs by their DateTime part only; the int part does not affect the order.
            /// </summary>
            internal int CompareByTime(ValueTuple<int, DateTime> left, ValueTuple<int, DateTime> right) => left.Item2.CompareTo(right.Item2);

            internal int CompareByVolumeDescending3(Indicator18.FootprintLevel left, Indicator18.FootprintLevel right) => right.Volume.CompareTo(left.Volume);

            internal int CompareByFirst(ValueTuple<long, long> left, ValueTuple<long, long> right) => left.Item1.CompareTo(right.Item1);

            internal double Entry(global::App.Planning.SignalInfo item) => item.Entry;

            internal double Strength(global::App.Planning.SignalInfo item) => item.Strength;

            /// <summary>
            /// Ascending by the long key.
            /// </summary>
            internal int CompareByKey(KeyValuePair<long, double> left, KeyValuePair<long, double> right) => left.Key.CompareTo(right.Key);

            /// <summary>
            /// Longest Duration first.
            /// </summary>
            internal int CompareByDurationDescending(Indicator18.DwellLayer left, Indicator18.DwellLayer right) => right.Duration.CompareTo(left.Duration);

            /// <summary>
            /// Validator convention: null means the text is valid and a message means it is not;
            /// the parsed TimeSpan itself is discarded.
            /// </summary>
            internal string ParseTimeSpanOrNull(string text)
            {
                TimeSpan parsed;
                // NormalizeInput runs before parsing, and either of the two format resources is
                // accepted under the invariant culture.
                return TimeSpan.TryParseExact(global::Trading.InputPrompt.NormalizeInput(text), new string[] { global::Resources.TextResources.TimeSpanFormat(), global::Resources.TextResources.TimeSpanFormatShort() }, CultureInfo.InvariantCulture, out parsed) ? null : global::Resources.TextResources.InvalidTimeSpanMessage();
            }

            /// <summary>
            /// The auto word is accepted as is; any other text goes to a validator built with
            /// bounds 1 and 50, created anew on each call.
            /// </summary>
            internal string ValidateSmallCount(string text) => Indicator18.IsAutoWord(text) ? null : global::Trading.InputPrompt.CreateIntValidator(1, 50)(text);

            /// <summary>
            /// Same pattern with bounds 0 and 100000.
            /// </summary>
            internal string ValidateLargeCount(string text) => Indicator18.IsAutoWord(text) ? null : global::Trading.InputPrompt.CreateIntValidator(0, 100000)(text);

            /// <summary>
            /// Null drawings fail; otherwise the drawing's Type must equal the DrawingType value
            /// cast from 4.
            /// </summary>
            internal bool IsDrawingOfKind(global::TradingPlatform.BusinessLayer.Chart.IDrawing drawing) => drawing != null && drawing.Type == (global::TradingPlatform.BusinessLayer.Chart.DrawingType)4;

            /// <summary>
            /// Ascending by Index.
            /// </summary>
            internal int CompareByIndex(global::App.Planning.IndicatorState left, global::App.Planning.IndicatorState right) => left.Index.CompareTo(right.Index);

            /// <summary>
            /// Ascending by Time(), so earlier trades come first.
            /// </summary>
            internal int CompareByTime(global::Model.TradeLog left, global::Model.TradeLog right) => left.Time().CompareTo(right.Time());

            internal int CompareByVolumeDescending(global::Contracts.ShelfCluster left, global::Contracts.ShelfCluster right) => right.Volume.CompareTo(left.Volume);

            internal int CompareByVolumeDescending2(global::Contracts.ShelfCluster left, global::Contracts.ShelfCluster right) => right.Volume.CompareTo(left.Volume);

            /// <summary>
            /// Orders by the long part only.
            /// </summary>
            internal int CompareByFirst(ValueTuple<long, int> left, ValueTuple<long, int> right) => left.Item1.CompareTo(right.Item1);

            /// <summary>
            /// Sorts by Item1 descending, then breaks ties by total volume descending: with equal
            /// Item1, buy 5 plus sell 3 (8) sorts ahead of buy 2 plus sell 2 (4).
            /// </summary>
            internal int CompareByTimeThenVolumeDescending(ValueTuple<long, Indicator18.OrderFlowState> left, ValueTuple<long, Indicator18.OrderFlowState> right)
            {
                int order = right.Item1.CompareTo(left.Item1);
                return order != 0 ? order : (right.Item2.BuyVolume + right.Item2.SellVolume).CompareTo(left.Item2.BuyVolume + left.Item2.SellVolume);
            }

            /// <summary>
            /// Latest start first; the end value does not affect the order.
            /// </summary>
            internal int CompareByStartDescending(ValueTuple<DateTime, DateTime> left, ValueTuple<DateTime, DateTime> right) => right.Item1.CompareTo(left.Item1);

            /// <summary>
            /// Bar and Bar2 both read BarAbsIndex.
            /// </summary>
            internal int Bar(global::App.Planning.PivotLevel item) => item.BarAbsIndex;

            internal int Bar2(global::App.Planning.PivotLevel item) => item.BarAbsIndex;

            /// <summary>
            /// Returns a new SignalStateBase on every call, so callers never share an instance.
            /// </summary>
            internal Indicator18.SignalStateBase CreateState() => new Indicator18.SignalStateBase();
        }

        private sealed partial class ClosureContext
        {
            /// <summary>
            /// Indicator instance this context belongs to.
            /// </summary>
            public global::Indicator18.Indicator18 Owner;

            /// <summary>
            /// Alert card the context refers to.
            /// </summary>
            public global::Indicator18.Indicator18.AlertCard Source;

            /// <summary>
            /// Active flag stored with the owner and card; readers and writers of these public
            /// fields share one value.
            /// </summary>
            public bool IsActive;
        }
    }
}
