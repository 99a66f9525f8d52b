/*
 * Holds delegate-typed static fields, one shared Instance, and instance methods whose signatures
 * match many of those field types. The methods are small projections and predicates over
 * RuleEvaluation, TradeLog, LogRowPair, IndicatorState and groupings of them. Because the methods
 * use no instance state, a method group bound to Instance can be stored in a matching field and
 * passed to LINQ or a sort as a reused delegate. Several selectors dereference their argument
 * without a null check, so they are only correct after a null-filtering predicate from the same
 * set has run.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using App.Licensing;
using Contracts;
using Model;
using Trading;
using TradingPlatform.BusinessLayer;
using TradingPlatform.BusinessLayer.Chart;
using PriceBin = Model.PriceBin;

namespace Indicator18;

public sealed partial class Indicator18 : Indicator, IVolumeAnalysisIndicator, IIndicatorHost
{
    [Serializable]
    private sealed partial class DelegateCache
    {
        /// <summary>
        /// No field below has an initializer, so each starts out null until something assigns it.
        /// The field types line up with the instance methods further down; this Func&lt;int,
        /// int&gt;, for example, has the same shape as IntIdentity.
        /// </summary>
        public static Func<int, int> IntSelector01;
        /// <summary>
        /// These three RuleEvaluation predicates share the signature of HasRecord,
        /// HasRecordWithTrade and the other RuleEvaluation-to-bool methods below, which differ in
        /// how much of the record they check before returning true.
        /// </summary>
        public static Func<RuleEvaluation, bool> RecordPredicate01;
        public static Func<RuleEvaluation, bool> RecordPredicate02;
        public static Func<RuleEvaluation, bool> RecordPredicate03;
        /// <summary>
        /// The int and DateTime RuleEvaluation selectors here have the shapes of RecordTradeCount,
        /// RecordTradeTime and RecordOutcomeInt. Selectors of that shape return int.MinValue or
        /// DateTime.MinValue when fwx() is null instead of throwing.
        /// </summary>
        public static Func<RuleEvaluation, int> RecordIntSelector01;
        public static Func<RuleEvaluation, DateTime> RecordTimeSelector01;
        public static Func<RuleEvaluation, int> RecordIntSelector02;
        /// <summary>
        /// These match TradeBarTime(TradeLog) and TradeBarSize(TradeLog), which read a TradeLog's
        /// C() and a() values with no null check.
        /// </summary>
        public static Func<TradeLog, DateTime> TradeBarTimeSelector01;
        public static Func<TradeLog, int> TradeBarIntSelector01;
        public static Func<RuleEvaluation, int> RecordIntSelector03;
        public static Func<RuleEvaluation, DateTime> RecordTimeSelector02;
        public static Func<RuleEvaluation, int> RecordIntSelector04;
        public static Func<RuleEvaluation, bool> RecordPredicate04;
        public static Func<RuleEvaluation, bool> RecordPredicate05;
        public static Func<RuleEvaluation, bool> RecordPredicate06;
        public static Func<RuleEvaluation, bool> RecordPredicate07;
        public static Func<RuleEvaluation, DateTime> RecordTimeSelector03;
        public static Func<RuleEvaluation, int> RecordIntSelector05;
        public static Func<RuleEvaluation, bool> RecordPredicate08;
        /// <summary>
        /// The IndicatorState selectors have the shape of OrderCountValue through OrderCountValue5,
        /// and the two predicates have the shape of OrderCountNotNull and OrderCountNotNull2. The
        /// selectors dereference the item, so the predicate has to filter first.
        /// </summary>
        public static Func<global::App.Planning.IndicatorState, int> OrderCountSelector01;
        public static Func<global::App.Planning.IndicatorState, int> OrderCountSelector02;
        public static Func<global::App.Planning.IndicatorState, int> OrderCountSelector03;
        public static Func<global::App.Planning.IndicatorState, bool> OrderCountPredicate01;
        public static Func<global::App.Planning.IndicatorState, int> OrderCountSelector04;
        public static Func<RuleEvaluation, bool> RecordPredicate09;
        public static Func<RuleEvaluation, bool> RecordPredicate10;
        public static Func<RuleEvaluation, int> RecordIntSelector06;
        public static Func<RuleEvaluation, int> RecordIntSelector07;
        public static Func<global::App.Planning.IndicatorState, bool> OrderCountPredicate02;
        public static Func<global::App.Planning.IndicatorState, int> OrderCountSelector05;
        public static Func<RuleEvaluation, bool> RecordPredicate11;
        /// <summary>
        /// Selectors over IGrouping&lt;string, RuleEvaluation&gt; match the string-keyed
        /// GroupKeySide and GroupFirstRecord overloads: one reads the key, the other takes the
        /// first element.
        /// </summary>
        public static Func<IGrouping<string, RuleEvaluation>, string> GroupStringSelector01;
        public static Func<IGrouping<string, RuleEvaluation>, RuleEvaluation> GroupRecordSelector01;
        /// <summary>
        /// KeyedPairToGroupKey01 has the shape of the TradeBarTime overload that builds a six-part
        /// RuleProfile key from a LogRowPair. The five group-key fields that follow match the
        /// overloads that read single parts back out of that key.
        /// </summary>
        public static Func<LogRowPair<TradeLog, RuleEvaluation>, RuleProfile<RuleId, InstrumentKind, string, DevAssistTag, string, string>> KeyedPairToGroupKey01;
        public static Func<IGrouping<RuleProfile<RuleId, InstrumentKind, string, DevAssistTag, string, string>, LogRowPair<TradeLog, RuleEvaluation>>, RuleId> GroupKeySideSelector01;
        public static Func<IGrouping<RuleProfile<RuleId, InstrumentKind, string, DevAssistTag, string, string>, LogRowPair<TradeLog, RuleEvaluation>>, InstrumentKind> GroupKeyKindSelector01;
        public static Func<IGrouping<RuleProfile<RuleId, InstrumentKind, string, DevAssistTag, string, string>, LogRowPair<TradeLog, RuleEvaluation>>, string> GroupKeyStringSelector01;
        public static Func<IGrouping<RuleProfile<RuleId, InstrumentKind, string, DevAssistTag, string, string>, LogRowPair<TradeLog, RuleEvaluation>>, DevAssistTag> GroupKeySessionSelector01;
        public static Func<IGrouping<RuleProfile<RuleId, InstrumentKind, string, DevAssistTag, string, string>, LogRowPair<TradeLog, RuleEvaluation>>, string> GroupKeyStringSelector02;
        /// <summary>
        /// LogRowPair selectors. The time and string selectors have the shapes of
        /// TradeBarSize(LogRowPair) and LogLabel. Predicates of this type match IsPositiveLog,
        /// IsNegativeLog, the four IsKind checks and HasLogMark. The double and int selectors have
        /// no matching method in this class.
        /// </summary>
        public static Func<LogRowPair<TradeLog, RuleEvaluation>, DateTime> KeyedPairTimeSelector01;
        public static Func<LogRowPair<TradeLog, RuleEvaluation>, string> KeyedPairStringSelector01;
        public static Func<LogRowPair<TradeLog, RuleEvaluation>, bool> KeyedPairPredicate01;
        public static Func<LogRowPair<TradeLog, RuleEvaluation>, bool> KeyedPairPredicate02;
        public static Func<LogRowPair<TradeLog, RuleEvaluation>, bool> KeyedPairPredicate03;
        public static Func<LogRowPair<TradeLog, RuleEvaluation>, bool> KeyedPairPredicate04;
        public static Func<LogRowPair<TradeLog, RuleEvaluation>, bool> KeyedPairPredicate05;
        public static Func<LogRowPair<TradeLog, RuleEvaluation>, bool> KeyedPairPredicate06;
        public static Func<LogRowPair<TradeLog, RuleEvaluation>, bool> KeyedPairPredicate07;
        public static Func<LogRowPair<TradeLog, RuleEvaluation>, bool> KeyedPairPredicate08;
        public static Func<LogRowPair<TradeLog, RuleEvaluation>, bool> KeyedPairPredicate09;
        public static Func<LogRowPair<TradeLog, RuleEvaluation>, double> KeyedPairDoubleSelector01;
        public static Func<LogRowPair<TradeLog, RuleEvaluation>, double> KeyedPairDoubleSelector02;
        public static Func<LogRowPair<TradeLog, RuleEvaluation>, double> KeyedPairDoubleSelector03;
        public static Func<LogRowPair<TradeLog, RuleEvaluation>, double> KeyedPairDoubleSelector04;
        public static Func<LogRowPair<TradeLog, RuleEvaluation>, double> KeyedPairDoubleSelector05;
        public static Func<LogRowPair<TradeLog, RuleEvaluation>, DateTime> KeyedPairTimeSelector02;
        public static Func<LogRowPair<TradeLog, RuleEvaluation>, double> KeyedPairDoubleSelector06;
        public static Func<LogRowPair<TradeLog, RuleEvaluation>, double> KeyedPairDoubleSelector07;
        public static Func<LogRowPair<TradeLog, RuleEvaluation>, double> KeyedPairDoubleSelector08;
        public static Func<LogRowPair<TradeLog, RuleEvaluation>, double> KeyedPairDoubleSelector09;
        public static Func<LogRowPair<TradeLog, RuleEvaluation>, double> KeyedPairDoubleSelector10;
        public static Func<LogRowPair<TradeLog, RuleEvaluation>, double> KeyedPairDoubleSelector11;
        public static Func<LogRowPair<TradeLog, RuleEvaluation>, int> KeyedPairIntSelector01;
        public static Func<LogRowPair<TradeLog, RuleEvaluation>, int> KeyedPairIntSelector02;
        public static Func<LogRowPair<TradeLog, RuleEvaluation>, int> KeyedPairIntSelector03;
        public static Func<LogRowPair<TradeLog, RuleEvaluation>, double> KeyedPairDoubleSelector12;
        public static Func<LogRowPair<TradeLog, RuleEvaluation>, double> KeyedPairDoubleSelector13;
        public static Func<LogRowPair<TradeLog, RuleEvaluation>, double> KeyedPairDoubleSelector14;
        public static Func<LogRowPair<TradeLog, RuleEvaluation>, double> KeyedPairDoubleSelector15;
        public static Func<LogRowPair<TradeLog, RuleEvaluation>, double> KeyedPairDoubleSelector16;
        public static Func<LogRowPair<TradeLog, RuleEvaluation>, double> KeyedPairDoubleSelector17;
        public static Func<LogRowPair<TradeLog, RuleEvaluation>, double> KeyedPairDoubleSelector18;
        public static Func<LogRowPair<TradeLog, RuleEvaluation>, double> KeyedPairDoubleSelector19;
        public static Func<LogRowPair<TradeLog, RuleEvaluation>, double> KeyedPairDoubleSelector20;
        public static Func<LogRowPair<TradeLog, RuleEvaluation>, double> KeyedPairDoubleSelector21;
        public static Func<LogRowPair<TradeLog, RuleEvaluation>, double> KeyedPairDoubleSelector22;
        public static Func<LogRowPair<TradeLog, RuleEvaluation>, double> KeyedPairDoubleSelector23;
        public static Func<LogRowPair<TradeLog, RuleEvaluation>, bool> KeyedPairPredicate10;
        public static Func<LogRowPair<TradeLog, RuleEvaluation>, bool> KeyedPairPredicate11;
        public static Func<LogRowPair<TradeLog, RuleEvaluation>, double> KeyedPairDoubleSelector24;
        public static Func<LogRowPair<TradeLog, RuleEvaluation>, double> KeyedPairDoubleSelector25;
        public static Func<LogRowPair<TradeLog, RuleEvaluation>, int> KeyedPairIntSelector04;
        public static Func<LogRowPair<TradeLog, RuleEvaluation>, bool> KeyedPairPredicate12;
        public static Func<LogRowPair<TradeLog, RuleEvaluation>, bool> KeyedPairPredicate13;
        public static Func<LogRowPair<TradeLog, RuleEvaluation>, bool> KeyedPairPredicate14;
        public static Func<LogRowPair<TradeLog, RuleEvaluation>, bool> KeyedPairPredicate15;
        public static Func<LogRowPair<TradeLog, RuleEvaluation>, int> KeyedPairIntSelector05;
        public static Func<LogRowPair<TradeLog, RuleEvaluation>, int> KeyedPairIntSelector06;
        public static Func<LogRowPair<TradeLog, RuleEvaluation>, int> KeyedPairIntSelector07;
        public static Func<LogRowPair<TradeLog, RuleEvaluation>, int> KeyedPairIntSelector08;
        public static Func<LogRowPair<TradeLog, RuleEvaluation>, bool> KeyedPairPredicate16;
        public static Func<LogRowPair<TradeLog, RuleEvaluation>, bool> KeyedPairPredicate17;
        public static Func<LogRowPair<TradeLog, RuleEvaluation>, double> KeyedPairDoubleSelector26;
        public static Func<LogRowPair<TradeLog, RuleEvaluation>, double> KeyedPairDoubleSelector27;
        /// <summary>
        /// TradeLog predicates, string and time selectors, and a group selector for
        /// IGrouping&lt;DateTime, TradeLog&gt;. The GroupStringTradeBarSelector fields take a
        /// string-keyed group of TradeLog and return either the key or one TradeLog.
        /// </summary>
        public static Func<TradeLog, bool> TradeBarPredicate01;
        public static Func<TradeLog, string> TradeBarStringSelector01;
        public static Func<TradeLog, bool> TradeBarPredicate02;
        public static Func<TradeLog, DateTime> TradeBarTimeSelector02;
        public static Func<TradeLog, string> TradeBarStringSelector02;
        public static Func<TradeLog, DateTime> TradeBarTimeSelector03;
        public static Func<IGrouping<DateTime, TradeLog>, DateTime> DateGroupTimeSelector01;
        public static Func<TradeLog, DateTime> TradeBarTimeSelector04;
        public static Func<TradeLog, string> TradeBarStringSelector03;
        public static Func<TradeLog, bool> TradeBarPredicate03;
        public static Func<TradeLog, bool> TradeBarPredicate04;
        public static Func<TradeLog, double> TradeBarDoubleSelector01;
        public static Func<TradeLog, double> TradeBarDoubleSelector02;
        public static Func<TradeLog, double> TradeBarDoubleSelector03;
        public static Func<TradeLog, double> TradeBarDoubleSelector04;
        public static Func<TradeLog, double> TradeBarDoubleSelector05;
        public static Func<TradeLog, bool> TradeBarPredicate05;
        public static Func<TradeLog, bool> TradeBarPredicate06;
        public static Func<TradeLog, string> TradeBarStringSelector04;
        public static Func<IGrouping<string, TradeLog>, string> GroupStringTradeBarSelector01;
        public static Func<IGrouping<string, TradeLog>, TradeLog> GroupStringTradeBarSelector02;
        /// <summary>
        /// A second run of RuleEvaluation predicate and selector fields with the same shapes as the
        /// run near the top of the class.
        /// </summary>
        public static Func<RuleEvaluation, bool> RecordPredicate12;
        public static Func<RuleEvaluation, DateTime> RecordTimeSelector04;
        public static Func<RuleEvaluation, int> RecordIntSelector08;
        public static Func<RuleEvaluation, int> RecordIntSelector09;
        /// <summary>
        /// ClusterItem grouping in four widths. A key selector builds a two-, three-, four- or
        /// five-part key, and each width has one int selector over the group plus as many string
        /// selectors as the key has parts.
        /// </summary>
        public static Func<ClusterItem, VetoAuditPair<string, string>> ClusterPairKeySelector01;
        public static Func<IGrouping<VetoAuditPair<string, string>, ClusterItem>, int> ClusterPairGroupIntSelector01;
        public static Func<IGrouping<VetoAuditPair<string, string>, ClusterItem>, string> ClusterPairGroupStringSelector01;
        public static Func<IGrouping<VetoAuditPair<string, string>, ClusterItem>, string> ClusterPairGroupStringSelector02;
        public static Func<ClusterItem, VetoAuditSubtype<string, string, string>> ClusterTripleKeySelector01;
        public static Func<IGrouping<VetoAuditSubtype<string, string, string>, ClusterItem>, int> ClusterTripleGroupIntSelector01;
        public static Func<IGrouping<VetoAuditSubtype<string, string, string>, ClusterItem>, string> ClusterTripleGroupStringSelector01;
        public static Func<IGrouping<VetoAuditSubtype<string, string, string>, ClusterItem>, string> ClusterTripleGroupStringSelector02;
        public static Func<IGrouping<VetoAuditSubtype<string, string, string>, ClusterItem>, string> ClusterTripleGroupStringSelector03;
        public static Func<ClusterItem, VetoAuditAssist<string, string, string, string>> ClusterQuadKeySelector01;
        public static Func<IGrouping<VetoAuditAssist<string, string, string, string>, ClusterItem>, int> ClusterQuadGroupIntSelector01;
        public static Func<IGrouping<VetoAuditAssist<string, string, string, string>, ClusterItem>, string> ClusterQuadGroupStringSelector01;
        public static Func<IGrouping<VetoAuditAssist<string, string, string, string>, ClusterItem>, string> ClusterQuadGroupStringSelector02;
        public static Func<IGrouping<VetoAuditAssist<string, string, string, string>, ClusterItem>, string> ClusterQuadGroupStringSelector03;
        public static Func<IGrouping<VetoAuditAssist<string, string, string, string>, ClusterItem>, string> ClusterQuadGroupStringSelector04;
        public static Func<ClusterItem, VetoAuditSubtypeAssist<string, string, string, string, string>> ClusterQuintKeySelector01;
        public static Func<IGrouping<VetoAuditSubtypeAssist<string, string, string, string, string>, ClusterItem>, int> ClusterQuintGroupIntSelector01;
        public static Func<IGrouping<VetoAuditSubtypeAssist<string, string, string, string, string>, ClusterItem>, string> ClusterQuintGroupStringSelector01;
        public static Func<IGrouping<VetoAuditSubtypeAssist<string, string, string, string, string>, ClusterItem>, string> ClusterQuintGroupStringSelector02;
        public static Func<IGrouping<VetoAuditSubtypeAssist<string, string, string, string, string>, ClusterItem>, string> ClusterQuintGroupStringSelector03;
        public static Func<IGrouping<VetoAuditSubtypeAssist<string, string, string, string, string>, ClusterItem>, string> ClusterQuintGroupStringSelector04;
        public static Func<IGrouping<VetoAuditSubtypeAssist<string, string, string, string, string>, ClusterItem>, string> ClusterQuintGroupStringSelector05;
        /// <summary>
        /// Plain value predicates over int and double, followed by another set of TradeLog,
        /// RuleEvaluation and ClusterItem fields.
        /// </summary>
        public static Func<int, bool> IntPredicate01;
        public static Func<double, bool> DoublePredicate01;
        public static Func<double, bool> DoublePredicate02;
        public static Func<TradeLog, bool> TradeBarPredicate07;
        public static Func<TradeLog, string> TradeBarStringSelector05;
        public static Func<IGrouping<string, TradeLog>, string> GroupStringTradeBarSelector03;
        public static Func<IGrouping<string, TradeLog>, TradeLog> GroupStringTradeBarSelector04;
        public static Func<RuleEvaluation, bool> RecordPredicate13;
        /// <summary>
        /// ClusterItem predicates, double selectors and time selectors, declared as repeated runs
        /// of two predicates, three doubles and three times.
        /// </summary>
        public static Func<ClusterItem, bool> ClusterPredicate01;
        public static Func<ClusterItem, DateTime> ClusterTimeSelector01;
        public static Func<ClusterItem, string> ClusterStringSelector01;
        public static Func<ClusterItem, bool> ClusterPredicate02;
        public static Func<ClusterItem, bool> ClusterPredicate03;
        public static Func<ClusterItem, double> ClusterDoubleSelector01;
        public static Func<ClusterItem, double> ClusterDoubleSelector02;
        public static Func<ClusterItem, double> ClusterDoubleSelector03;
        public static Func<ClusterItem, DateTime> ClusterTimeSelector02;
        public static Func<ClusterItem, DateTime> ClusterTimeSelector03;
        public static Func<ClusterItem, DateTime> ClusterTimeSelector04;
        public static Func<ClusterItem, bool> ClusterPredicate04;
        public static Func<ClusterItem, bool> ClusterPredicate05;
        public static Func<ClusterItem, double> ClusterDoubleSelector04;
        public static Func<ClusterItem, double> ClusterDoubleSelector05;
        public static Func<ClusterItem, double> ClusterDoubleSelector06;
        public static Func<ClusterItem, DateTime> ClusterTimeSelector05;
        public static Func<ClusterItem, DateTime> ClusterTimeSelector06;
        public static Func<ClusterItem, DateTime> ClusterTimeSelector07;
        public static Func<ClusterItem, bool> ClusterPredicate06;
        public static Func<ClusterItem, bool> ClusterPredicate07;
        public static Func<ClusterItem, double> ClusterDoubleSelector07;
        public static Func<ClusterItem, double> ClusterDoubleSelector08;
        public static Func<ClusterItem, double> ClusterDoubleSelector09;
        public static Func<ClusterItem, DateTime> ClusterTimeSelector08;
        public static Func<ClusterItem, DateTime> ClusterTimeSelector09;
        public static Func<ClusterItem, DateTime> ClusterTimeSelector10;
        /// <summary>
        /// Comparison&lt;T&gt; fields have the signature List&lt;T&gt;.Sort and Array.Sort accept.
        /// Each must return a negative, zero or positive int to order its two arguments.
        /// </summary>
        public static Comparison<KeyValuePair<double, VolumeAnalysisItem>> VolumeItemComparer01;
        public static Comparison<KeyValuePair<double, VolumeAnalysisItem>> VolumeItemComparer02;
        public static Comparison<KeyValuePair<double, VolumeAnalysisItem>> VolumeItemComparer03;
        public static Func<RuleEvaluation, bool> RecordPredicate14;
        public static Func<RuleEvaluation, double> RecordDoubleSelector01;
        public static Func<RuleEvaluation, double> RecordDoubleSelector02;
        public static Func<string, string> StringSelector01;
        public static Func<string, bool> StringPredicate01;
        public static Comparison<KeyValuePair<double, VolumeAnalysisItem>> VolumeItemComparer04;
        /// <summary>
        /// Comparisons and selectors over AlertSettings and AlertTemplate entries, next to string
        /// predicates of the same plain shape.
        /// </summary>
        public static Comparison<AlertSettings> TextEntryComparer01;
        public static Comparison<AlertTemplate> NumericEntryComparer01;
        public static Func<AlertSettings, string> TextEntryStringSelector01;
        public static Func<string, bool> StringPredicate02;
        public static Func<AlertTemplate, double> NumericEntryDoubleSelector01;
        /// <summary>
        /// SessionSnapshot fields grouped by a string key. The key is selected first, then each
        /// IGrouping&lt;string, SessionSnapshot&gt; gets one int and two string selectors.
        /// </summary>
        public static Func<SessionSnapshot, DateTime> VolumeTickTimeSelector01;
        public static Func<SessionSnapshot, bool> VolumeTickPredicate01;
        public static Func<SessionSnapshot, string> VolumeTickStringSelector01;
        public static Func<IGrouping<string, SessionSnapshot>, int> VolumeGroupIntSelector01;
        public static Func<IGrouping<string, SessionSnapshot>, string> VolumeGroupStringSelector01;
        public static Func<IGrouping<string, SessionSnapshot>, string> VolumeGroupStringSelector02;
        public static Func<SessionSnapshot, bool> VolumeTickPredicate02;
        public static Func<SessionSnapshot, double> VolumeTickDoubleSelector01;
        public static Func<SessionSnapshot, bool> VolumeTickPredicate03;
        public static Func<SessionSnapshot, string> VolumeTickStringSelector02;
        public static Func<IGrouping<string, SessionSnapshot>, int> VolumeGroupIntSelector02;
        public static Func<IGrouping<string, SessionSnapshot>, string> VolumeGroupStringSelector03;
        public static Func<IGrouping<string, SessionSnapshot>, string> VolumeGroupStringSelector04;
        public static Func<SessionSnapshot, double> VolumeTickDoubleSelector02;
        /// <summary>
        /// Comparisons over PowerTradeEvent, Measurement and KeyValuePair&lt;double, int&gt;, plus
        /// TradeRecord and OrderRequest selectors.
        /// </summary>
        public static Comparison<PowerTradeEvent> BucketComparer01;
        public static Comparison<PowerTradeEvent> BucketComparer02;
        public static Comparison<PowerTradeEvent> BucketComparer03;
        public static Comparison<global::App.Planning.Measurement> SortableItemComparer01;
        public static Func<TradeRecord, bool> DeltaEntryPredicate01;
        public static Func<OrderRequest, DateTime> TimedEntryTimeSelector01;
        public static Func<OrderRequest, DateTime> TimedEntryTimeSelector02;
        public static Func<OrderRequest, string> TimedEntryStringSelector01;
        public static Comparison<KeyValuePair<double, int>> PairComparer01;
        public static Func<long, long> LongSelector01;
        /// <summary>
        /// DeferredAction01 is a parameterless Action, unlike every other field here, which maps an
        /// input to a result or compares two values.
        /// </summary>
        public static Action DeferredAction01;
        public static Func<string, bool> StringPredicate03;
        public static Func<int, int> IntSelector02;
        /// <summary>
        /// Selectors over KeyValuePair&lt;int, IndicatorState&gt; that split a dictionary entry
        /// into its int key and its IndicatorState value.
        /// </summary>
        public static Func<KeyValuePair<int, global::App.Planning.IndicatorState>, int> OrderCountKeySelector01;
        public static Func<KeyValuePair<int, global::App.Planning.IndicatorState>, global::App.Planning.IndicatorState> OrderCountEntrySelector01;
        public static Func<SessionSnapshot, DateTime> VolumeTickTimeSelector02;
        public static Func<SessionSnapshot, DateTime> VolumeTickTimeSelector03;
        public static Func<SessionSnapshot, double> VolumeTickDoubleSelector03;
        public static Func<SessionSnapshot, DateTime> VolumeTickTimeSelector04;
        public static Func<SessionSnapshot, DateTime> VolumeTickTimeSelector05;
        public static Func<SessionSnapshot, DateTime> VolumeTickTimeSelector06;
        public static Func<SessionSnapshot, DateTime> VolumeTickTimeSelector07;
        public static Func<SessionSnapshot, DateTime> VolumeTickTimeSelector08;
        public static Func<SessionSnapshot, DateTime> VolumeTickTimeSelector09;
        /// <summary>
        /// Fields over Tuple&lt;DateTime, DateTime, string&gt;. OpenTimeKeySelector and
        /// CloseTimeKeySelector each pair with a DateGroupTupleSelector that reduces an
        /// IGrouping&lt;DateTime, tuple&gt; to one tuple per distinct DateTime.
        /// </summary>
        public static Func<Tuple<DateTime, DateTime, string>, bool> TupleDatePredicate01;
        public static Func<Tuple<DateTime, DateTime, string>, DateTime> TupleDateSelector01;
        public static Func<Tuple<DateTime, DateTime, string>, DateTime> OpenTimeKeySelector;
        public static Func<IGrouping<DateTime, Tuple<DateTime, DateTime, string>>, Tuple<DateTime, DateTime, string>> DateGroupTupleSelector01;
        public static Func<Tuple<DateTime, DateTime, string>, DateTime> TupleDateSelector03;
        public static Func<Tuple<DateTime, DateTime, string>, DateTime> TupleDateSelector04;
        public static Func<Tuple<DateTime, DateTime, string>, DateTime> TupleDateSelector05;
        public static Func<Tuple<DateTime, DateTime, string>, DateTime> CloseTimeKeySelector;
        public static Func<IGrouping<DateTime, Tuple<DateTime, DateTime, string>>, Tuple<DateTime, DateTime, string>> DateGroupTupleSelector02;
        public static Func<Tuple<DateTime, DateTime, string>, DateTime> TupleDateSelector07;
        public static Func<SessionSnapshot, bool> VolumeTickPredicate04;
        public static Func<SessionSnapshot, DateTime> VolumeTickTimeSelector10;
        /// <summary>
        /// Selectors over Tuple&lt;SessionSnapshot, double, double, double, double&gt; that return
        /// either one of the double parts or a DateTime.
        /// </summary>
        public static Func<Tuple<SessionSnapshot, double, double, double, double>, double> TupleBarDoubleSelector01;
        public static Func<Tuple<SessionSnapshot, double, double, double, double>, DateTime> TupleBarTimeSelector01;
        public static Func<Tuple<SessionSnapshot, double, double, double, double>, DateTime> TupleBarTimeSelector02;
        public static Func<SessionSnapshot, DateTime> VolumeTickTimeSelector11;
        public static Func<Tuple<DateTime, DateTime, string>, DateTime> TupleDateSelector08;
        public static Func<Tuple<DateTime, DateTime, string>, DateTime> TupleDateSelector09;
        public static Func<SessionSnapshot, DateTime> VolumeTickTimeSelector12;
        public static Func<SessionSnapshot, DateTime> VolumeTickTimeSelector13;
        public static Func<Tuple<DateTime, DateTime, string>, DateTime> TupleDateSelector10;
        public static Func<Tuple<DateTime, DateTime, string>, DateTime> TupleDateSelector11;
        /// <summary>
        /// ScoredEntry predicates and selectors in runs of predicate, double and time, mixed with
        /// more SessionSnapshot time selectors.
        /// </summary>
        public static Func<ScoredEntry, bool> ScoredEntryPredicate01;
        public static Func<ScoredEntry, double> ScoredEntryDoubleSelector01;
        public static Func<ScoredEntry, DateTime> ScoredEntryTimeSelector01;
        public static Func<ScoredEntry, bool> ScoredEntryPredicate02;
        public static Func<ScoredEntry, double> ScoredEntryDoubleSelector02;
        public static Func<ScoredEntry, DateTime> ScoredEntryTimeSelector02;
        public static Func<SessionSnapshot, DateTime> VolumeTickTimeSelector14;
        public static Func<SessionSnapshot, DateTime> VolumeTickTimeSelector15;
        public static Func<SessionSnapshot, DateTime> VolumeTickTimeSelector16;
        public static Func<ScoredEntry, double> ScoredEntryDoubleSelector03;
        public static Func<ScoredEntry, double> ScoredEntryDoubleSelector04;
        public static Func<ScoredEntry, DateTime> ScoredEntryTimeSelector03;
        public static Func<SessionSnapshot, DateTime> VolumeTickTimeSelector17;
        public static Func<SessionSnapshot, DateTime> VolumeTickTimeSelector18;
        public static Func<SessionSnapshot, DateTime> VolumeTickTimeSelector19;
        /// <summary>
        /// Selectors that take the DateTime key out of dictionary entries whose values are
        /// SessionTracker or HashSet&lt;double&gt;.
        /// </summary>
        public static Func<KeyValuePair<DateTime, SessionTracker>, DateTime> KeyedValueDateSelector01;
        public static Func<SessionSnapshot, DateTime> VolumeTickTimeSelector20;
        public static Func<SessionSnapshot, DateTime> VolumeTickTimeSelector21;
        public static Func<SessionSnapshot, DateTime> VolumeTickTimeSelector22;
        public static Func<KeyValuePair<DateTime, HashSet<double>>, DateTime> KeyedHashSetDateSelector01;
        public static Func<DateTime, DateTime> DateSelector01;
        public static Func<KeyValuePair<double, double>, double> KeyedDoubleSelector01;
        public static Func<double, double> DoubleSelector01;
        /// <summary>
        /// LvnLevel and LvnPocket selectors, mostly double projections, plus one int selector and
        /// one predicate for each type.
        /// </summary>
        public static Func<LvnLevel, double> PriceLevelDoubleSelector01;
        public static Func<double, double> DoubleSelector02;
        public static Func<LvnLevel, double> PriceLevelDoubleSelector02;
        public static Func<LvnLevel, double> PriceLevelDoubleSelector03;
        public static Func<LvnLevel, double> PriceLevelDoubleSelector04;
        public static Func<LvnLevel, double> PriceLevelDoubleSelector05;
        public static Func<LvnLevel, double> PriceLevelDoubleSelector06;
        public static Func<LvnLevel, bool> PriceLevelPredicate01;
        public static Func<LvnLevel, double> PriceLevelDoubleSelector07;
        public static Func<LvnPocket, double> ProfileLevelDoubleSelector01;
        public static Func<LvnPocket, double> ProfileLevelDoubleSelector02;
        public static Func<LvnPocket, double> ProfileLevelDoubleSelector03;
        public static Func<LvnPocket, double> ProfileLevelDoubleSelector04;
        public static Func<LvnPocket, double> ProfileLevelDoubleSelector05;
        public static Func<LvnPocket, double> ProfileLevelDoubleSelector06;
        public static Func<LvnPocket, double> ProfileLevelDoubleSelector07;
        public static Func<LvnPocket, double> ProfileLevelDoubleSelector08;
        public static Func<LvnPocket, int> ProfileLevelIntSelector01;
        public static Func<LvnPocket, double> ProfileLevelDoubleSelector09;
        public static Func<LvnPocket, bool> ProfileLevelPredicate01;
        /// <summary>
        /// SessionSnapshot predicates and double selectors mixed with plain double-to-double and
        /// double-to-bool delegates.
        /// </summary>
        public static Func<SessionSnapshot, bool> VolumeTickPredicate05;
        public static Func<SessionSnapshot, DateTime> VolumeTickTimeSelector23;
        public static Func<double, double> DoubleSelector03;
        public static Func<double, bool> DoublePredicate03;
        public static Func<double, double> DoubleSelector04;
        public static Func<double, bool> DoublePredicate04;
        public static Func<double, double> DoubleSelector05;
        public static Func<SessionSnapshot, bool> VolumeTickPredicate06;
        public static Func<double, bool> DoublePredicate05;
        public static Func<double, double> DoubleSelector06;
        public static Func<SessionSnapshot, bool> VolumeTickPredicate07;
        public static Func<SessionSnapshot, double> VolumeTickDoubleSelector04;
        public static Func<double, double> DoubleSelector07;
        public static Func<double, double> DoubleSelector08;
        public static Func<SessionSnapshot, double> VolumeTickDoubleSelector05;
        public static Func<SessionSnapshot, double> VolumeTickDoubleSelector06;
        public static Func<SessionSnapshot, double> VolumeTickDoubleSelector07;
        public static Func<SessionSnapshot, double> VolumeTickDoubleSelector08;
        public static Func<SessionSnapshot, double> VolumeTickDoubleSelector09;
        /// <summary>
        /// Four more string-keyed SessionSnapshot groupings. Each is a predicate, a string key
        /// selector, then one int and two string selectors over the resulting group.
        /// </summary>
        public static Func<SessionSnapshot, bool> VolumeTickPredicate08;
        public static Func<SessionSnapshot, string> VolumeTickStringSelector03;
        public static Func<IGrouping<string, SessionSnapshot>, int> VolumeGroupIntSelector03;
        public static Func<IGrouping<string, SessionSnapshot>, string> VolumeGroupStringSelector05;
        public static Func<IGrouping<string, SessionSnapshot>, string> VolumeGroupStringSelector06;
        public static Func<SessionSnapshot, bool> VolumeTickPredicate09;
        public static Func<SessionSnapshot, string> VolumeTickStringSelector04;
        public static Func<IGrouping<string, SessionSnapshot>, int> VolumeGroupIntSelector04;
        public static Func<IGrouping<string, SessionSnapshot>, string> VolumeGroupStringSelector07;
        public static Func<IGrouping<string, SessionSnapshot>, string> VolumeGroupStringSelector08;
        public static Func<SessionSnapshot, bool> VolumeTickPredicate10;
        public static Func<SessionSnapshot, string> VolumeTickStringSelector05;
        public static Func<IGrouping<string, SessionSnapshot>, int> VolumeGroupIntSelector05;
        public static Func<IGrouping<string, SessionSnapshot>, string> VolumeGroupStringSelector09;
        public static Func<IGrouping<string, SessionSnapshot>, string> VolumeGroupStringSelector10;
        public static Func<SessionSnapshot, bool> VolumeTickPredicate11;
        public static Func<SessionSnapshot, string> VolumeTickStringSelector06;
        public static Func<IGrouping<string, SessionSnapshot>, int> VolumeGroupIntSelector06;
        public static Func<IGrouping<string, SessionSnapshot>, string> VolumeGroupStringSelector11;
        public static Func<IGrouping<string, SessionSnapshot>, string> VolumeGroupStringSelector12;
        public static Func<double, bool> DoublePredicate06;
        /// <summary>
        /// Double selectors over PriceBin, the alias for Model.PriceBin declared in the using
        /// directives.
        /// </summary>
        public static Func<PriceBin, double> StatSampleDoubleSelector01;
        public static Func<PriceBin, double> StatSampleDoubleSelector02;
        public static Func<PriceBin, double> StatSampleDoubleSelector03;
        public static Func<PriceBin, double> StatSampleDoubleSelector04;
        /// <summary>
        /// Comparisons over TradeRecord and System.Drawing.Point.
        /// </summary>
        public static Comparison<TradeRecord> Comparison2;
        public static Comparison<Point> PointComparer01;
        public static Comparison<Point> PointComparer02;
        public static Comparison<Point> PointComparer03;
        public static Func<SessionSnapshot, DateTime> VolumeTickTimeSelector24;
        public static Func<DateTime, DateTime> DateSelector02;
        public static Func<SessionSnapshot, DateTime> VolumeTickTimeSelector25;
        /// <summary>
        /// TradeRecord predicates and double selectors, plus one selector returning BandKind.
        /// </summary>
        public static Func<TradeRecord, bool> DeltaEntryPredicate02;
        public static Func<TradeRecord, double> DeltaEntryDoubleSelector01;
        public static Func<TradeRecord, bool> DeltaEntryPredicate03;
        public static Func<TradeRecord, double> DeltaEntryDoubleSelector02;
        public static Func<TradeRecord, bool> DeltaEntryPredicate04;
        public static Func<TradeRecord, bool> DeltaEntryPredicate05;
        public static Func<TradeRecord, double> DeltaEntryDoubleSelector03;
        public static Func<TradeRecord, double> DeltaEntryDoubleSelector04;
        public static Func<TradeRecord, bool> DeltaEntryPredicate06;
        public static Func<TradeRecord, BandKind> DeltaEntrySideSelector01;
        public static Func<TradeRecord, double> DeltaEntryDoubleSelector05;
        /// <summary>
        /// PositionSnapshot predicates, time selectors and double selectors.
        /// </summary>
        public static Func<PositionSnapshot, bool> SessionEntryPredicate01;
        public static Func<PositionSnapshot, DateTime> SessionEntryTimeSelector01;
        public static Func<PositionSnapshot, bool> SessionEntryPredicate02;
        public static Func<PositionSnapshot, DateTime> SessionEntryTimeSelector02;
        public static Func<PositionSnapshot, double> SessionEntryDoubleSelector01;
        public static Func<PositionSnapshot, double> SessionEntryDoubleSelector02;
        public static Func<PositionSnapshot, double> SessionEntryDoubleSelector03;
        /// <summary>
        /// Comparisons over long, the bucket and level types, and value tuples. Each can be passed
        /// straight to a Sort call.
        /// </summary>
        public static Comparison<long> LongComparer01;
        public static Comparison<FootprintLevel> OrderedBucketComparer01;
        public static Comparison<PriceBucket> PriceBucketComparer01;
        public static Comparison<PriceBucket> PriceBucketComparer02;
        public static Comparison<PriceBucket> PriceBucketComparer03;
        public static Comparison<LevelSnapshot2> SpanBucketComparer01;
        public static Comparison<FootprintLevel> OrderedBucketComparer02;
        public static Comparison<FootprintLevel> OrderedBucketComparer03;
        public static Comparison<PowerTradeEvent> ComparableBucketComparer01;
        public static Comparison<ValueTuple<int, DateTime>> ValueTupleComparer01;
        public static Comparison<FootprintLevel> OrderedBucketComparer04;
        public static Comparison<ValueTuple<long, long>> ValueTupleComparer02;
        /// <summary>
        /// Double selectors over SignalInfo and a comparison of KeyValuePair&lt;long, double&gt;.
        /// </summary>
        public static Func<global::App.Planning.SignalInfo, double> ValueSampleDoubleSelector01;
        public static Func<global::App.Planning.SignalInfo, double> ValueSampleDoubleSelector02;
        public static Comparison<KeyValuePair<long, double>> KeyedLongDoubleComparer01;
        public static Comparison<DwellLayer> LevelBucketComparer01;
        /// <summary>
        /// String-to-string selectors and a predicate over IDrawing.
        /// </summary>
        public static Func<string, string> StringSelector02;
        public static Func<string, string> StringSelector03;
        public static Func<string, string> StringSelector04;
        public static Func<IDrawing, bool> DrawingPredicate01;
        /// <summary>
        /// Comparisons over IndicatorState, TradeLog, ShelfCluster and several value-tuple shapes.
        /// </summary>
        public static Comparison<global::App.Planning.IndicatorState> OrderCountComparer01;
        public static Comparison<TradeLog> TradeBarComparer01;
        public static Comparison<ShelfCluster> ExecutionComparer01;
        public static Comparison<ShelfCluster> ExecutionComparer02;
        public static Comparison<ValueTuple<long, int>> ValueTupleLongIntComparer01;
        public static Comparison<ValueTuple<long, OrderFlowState>> ValueTupleLongBucketComparer01;
        public static Comparison<ValueTuple<DateTime, DateTime>> ValueTupleDateComparer01;
        /// <summary>
        /// Int selectors over PivotLevel.
        /// </summary>
        public static Func<global::App.Planning.PivotLevel, int> RankedItemIntSelector01;
        public static Func<global::App.Planning.PivotLevel, int> RankedItemIntSelector02;

        /// <summary>
        /// The single shared target for delegates made from the instance methods below. No method
        /// reads instance state, so one object serves every delegate. The [Serializable] mark does
        /// not cover the static fields, which are not part of an instance.
        /// </summary>
        public static readonly DelegateCache Instance = new DelegateCache();

        /// <summary>
        /// Returns its input unchanged. For example, as a key selector it orders ints by their own
        /// value, so 3, 1, 2 become 1, 2, 3.
        /// </summary>
        internal int IntIdentity(int value) => value;

        /// <summary>
        /// Null filter only. The record's contents are not examined, so a non-null record with a
        /// null fwx() still passes.
        /// </summary>
        internal bool HasRecord(RuleEvaluation item) => item != null;

        /// <summary>
        /// The &amp;&amp; short-circuits, so B() is never called on a null item.
        /// HasRecordWithTrade2 and RecordHasTradeFlag have identical bodies.
        /// </summary>
        internal bool HasRecordWithTrade(RuleEvaluation item) => item != null && item.B();

        internal bool HasRecordWithTrade2(RuleEvaluation item) => item != null && item.B();

        /// <summary>
        /// The item itself must be non-null because only fwx() is null-conditional. A null fwx()
        /// yields int.MinValue, which sorts before any real count. For example, counts 3, missing
        /// and 1 order ascending as int.MinValue, 1, 3.
        /// </summary>
        internal int RecordTradeCount(RuleEvaluation item) => item.fwx()?.A() ?? int.MinValue;

        /// <summary>
        /// Same pattern as RecordTradeCount, but for a DateTime: a null fwx() gives
        /// DateTime.MinValue, which sorts ahead of every real time in ascending order.
        /// </summary>
        internal DateTime RecordTradeTime(RuleEvaluation item) => item.fwx()?.a() ?? DateTime.MinValue;

        /// <summary>
        /// A() returns a RuleId, as the comparison in RecordIsSideOpen shows. The cast yields the
        /// enum's underlying int, so sorting by this follows the RuleId declaration values, not
        /// member names.
        /// </summary>
        internal int RecordOutcomeInt(RuleEvaluation item) => (int)item.A();

        /// <summary>
        /// Reads C() with no null check; the item must be non-null. The same value is read through
        /// a LogRowPair by the TradeBarSize(LogRowPair) overload.
        /// </summary>
        internal DateTime TradeBarTime(TradeLog item) => item.C();

        /// <summary>
        /// Casts a() explicitly to int. This overload takes a TradeLog; the LogRowPair overload of
        /// the same name returns a DateTime instead.
        /// </summary>
        internal int TradeBarSize(TradeLog item) => (int)item.a();

        /// <summary>
        /// RecordTradeCount2, RecordTradeTime2 and RecordOutcomeInt2 repeat the bodies of the
        /// versions without the suffix, including the MinValue fallbacks and the need for a
        /// non-null item.
        /// </summary>
        internal int RecordTradeCount2(RuleEvaluation item) => item.fwx()?.A() ?? int.MinValue;

        internal DateTime RecordTradeTime2(RuleEvaluation item) => item.fwx()?.a() ?? DateTime.MinValue;

        internal int RecordOutcomeInt2(RuleEvaluation item) => (int)item.A();

        /// <summary>
        /// True only when A() is RuleId.a or RuleId.b. The null check runs first, and A() may be
        /// evaluated twice, once per comparison.
        /// </summary>
        internal bool RecordIsSideOpen(RuleEvaluation item) => item != null && (item.A() == RuleId.a || item.A() == RuleId.b);

        /// <summary>
        /// Same test as HasRecord.
        /// </summary>
        internal bool RecordIsNotNull(RuleEvaluation item) => item != null;

        /// <summary>
        /// No null guard, so this throws on a null item. Apply RecordIsNotNull or HasRecord before
        /// it.
        /// </summary>
        internal bool RecordHasTrade(RuleEvaluation item) => item.B();

        /// <summary>
        /// Same requirement as RecordHasTrade: the item must already be known to be non-null.
        /// </summary>
        internal bool RecordHasFlag(RuleEvaluation item) => item.a();

        /// <summary>
        /// Third copy of the fwx()-or-DateTime.MinValue time selector.
        /// </summary>
        internal DateTime RecordTradeTime3(RuleEvaluation item) => item.fwx()?.a() ?? DateTime.MinValue;

        /// <summary>
        /// Third copy of the RuleId-to-int cast.
        /// </summary>
        internal int RecordOutcomeInt3(RuleEvaluation item) => (int)item.A();

        /// <summary>
        /// Guarantees both the item and fwx() are non-null, which is exactly what RecordTradeCount3
        /// needs before it can be applied.
        /// </summary>
        internal bool RecordHasTradeData(RuleEvaluation item) => item != null && item.fwx() != null;

        /// <summary>
        /// Reads the BarIndex field directly, so the item must not be null; apply this after
        /// OrderCountNotNull or OrderCountNotNull2. OrderCountValue2 through OrderCountValue5
        /// return the same field.
        /// </summary>
        internal int OrderCountValue(global::App.Planning.IndicatorState item) => item.BarIndex;

        internal int OrderCountValue2(global::App.Planning.IndicatorState item) => item.BarIndex;

        internal int OrderCountValue3(global::App.Planning.IndicatorState item) => item.BarIndex;

        /// <summary>
        /// Null filter for IndicatorState. OrderCountNotNull2 is identical; either must precede the
        /// OrderCountValue selectors.
        /// </summary>
        internal bool OrderCountNotNull(global::App.Planning.IndicatorState item) => item != null;

        internal int OrderCountValue4(global::App.Planning.IndicatorState item) => item.BarIndex;

        internal bool RecordHasTradeFlag(RuleEvaluation item) => item != null && item.B();

        internal bool RecordHasTradeData2(RuleEvaluation item) => item != null && item.fwx() != null;

        /// <summary>
        /// Unlike RecordTradeCount, there is no null-conditional and no int.MinValue fallback. A
        /// null item or a null fwx() throws, so filter with RecordHasTradeData, RecordHasTradeData2
        /// or RecordFullyQualified first.
        /// </summary>
        internal int RecordTradeCount3(RuleEvaluation item) => item.fwx().A();

        /// <summary>
        /// Fourth copy of the RuleId-to-int cast; the item must be non-null.
        /// </summary>
        internal int RecordOutcomeInt4(RuleEvaluation item) => (int)item.A();

        internal bool OrderCountNotNull2(global::App.Planning.IndicatorState item) => item != null;

        internal int OrderCountValue5(global::App.Planning.IndicatorState item) => item.BarIndex;

        /// <summary>
        /// Combines the null check, B() and the fwx() check in that order. Moving the null check
        /// later would let B() or fwx() run on null.
        /// </summary>
        internal bool RecordFullyQualified(RuleEvaluation item) => item != null && item.B() && item.fwx() != null;

        /// <summary>
        /// Returns the group key as-is. This name is overloaded with the RuleProfile-keyed version,
        /// and C# picks by the grouping's key type.
        /// </summary>
        internal string GroupKeySide(IGrouping<string, RuleEvaluation> group) => group.Key;

        /// <summary>
        /// Groups produced by LINQ GroupBy always hold at least one element, so First() does not
        /// throw for them. An empty IGrouping from elsewhere would throw InvalidOperationException.
        /// </summary>
        internal RuleEvaluation GroupFirstRecord(IGrouping<string, RuleEvaluation> group) => group.First();

        /// <summary>
        /// Builds the six-part key from pair.Row(), ignoring pair.Log(). The last two parts come
        /// from fwx(), and when fwx() is null both become string.Empty rather than null. This
        /// overload returns a RuleProfile, not a DateTime like the TradeLog overload of the same
        /// name.
        /// </summary>
        internal RuleProfile<RuleId, InstrumentKind, string, DevAssistTag, string, string> TradeBarTime(LogRowPair<TradeLog, RuleEvaluation> pair) =>
            new RuleProfile<RuleId, InstrumentKind, string, DevAssistTag, string, string>(
                pair.Row().A(),
                pair.Row().I(),
                pair.Row().J(),
                pair.Row().i(),
                pair.Row().fwx()?.G() ?? string.Empty,
                pair.Row().fwx()?.b() ?? string.Empty);

        /// <summary>
        /// Returns the key's RuleId part. Callers get the RuleProfile overload by passing a
        /// grouping with that key type.
        /// </summary>
        internal RuleId GroupKeySide(IGrouping<RuleProfile<RuleId, InstrumentKind, string, DevAssistTag, string, string>, LogRowPair<TradeLog, RuleEvaluation>> group) => group.Key.RuleId();

        /// <summary>
        /// Despite the shared name, this overload returns the key's InstrumentKind part from
        /// RuleSubtype(), not an element of the group.
        /// </summary>
        internal InstrumentKind GroupFirstRecord(IGrouping<RuleProfile<RuleId, InstrumentKind, string, DevAssistTag, string, string>, LogRowPair<TradeLog, RuleEvaluation>> group) => group.Key.RuleSubtype();

        /// <summary>
        /// Returns the ThresholdProfile string part of the grouping key.
        /// </summary>
        internal string GroupKeyString2(IGrouping<RuleProfile<RuleId, InstrumentKind, string, DevAssistTag, string, string>, LogRowPair<TradeLog, RuleEvaluation>> group) => group.Key.ThresholdProfile();

        /// <summary>
        /// Returns the DevAssistTag part of the grouping key.
        /// </summary>
        internal DevAssistTag GroupKeySession(IGrouping<RuleProfile<RuleId, InstrumentKind, string, DevAssistTag, string, string>, LogRowPair<TradeLog, RuleEvaluation>> group) => group.Key.DevAssistTag();

        /// <summary>
        /// Returns the Fallback string part of the grouping key.
        /// </summary>
        internal string GroupKeyString3(IGrouping<RuleProfile<RuleId, InstrumentKind, string, DevAssistTag, string, string>, LogRowPair<TradeLog, RuleEvaluation>> group) => group.Key.Fallback();

        /// <summary>
        /// Returns the same C() value that TradeBarTime(TradeLog) reads, taken through pair.Log().
        /// The name matches the int-returning TradeLog overload, but this one yields a DateTime.
        /// </summary>
        internal DateTime TradeBarSize(LogRowPair<TradeLog, RuleEvaluation> pair) => pair.Log().C();

        /// <summary>
        /// Returns Log().gay() unchanged; Log() must be non-null.
        /// </summary>
        internal string LogLabel(LogRowPair<TradeLog, RuleEvaluation> pair) => pair.Log().gay();

        /// <summary>
        /// The comparisons are strict, so an h() of exactly 0 passes neither IsPositiveLog nor
        /// IsNegativeLog. For example, 2.5 passes only IsPositiveLog and -1 only IsNegativeLog.
        /// </summary>
        internal bool IsPositiveLog(LogRowPair<TradeLog, RuleEvaluation> pair) => pair.Log().h() > 0d;

        internal bool IsNegativeLog(LogRowPair<TradeLog, RuleEvaluation> pair) => pair.Log().h() < 0d;

        /// <summary>
        /// The four IsKind predicates compare v() with TradeKind.a, TradeKind.B, TradeKind.b and
        /// TradeKind.C. These names differ by case, so a and b are separate members from B. A given
        /// value matches at most one predicate, and any other TradeKind value matches none.
        /// </summary>
        internal bool IsKindFirst(LogRowPair<TradeLog, RuleEvaluation> pair) => pair.Log().v() == TradeKind.a;

        internal bool IsKindSecond(LogRowPair<TradeLog, RuleEvaluation> pair) => pair.Log().v() == TradeKind.B;

        internal bool IsKindThird(LogRowPair<TradeLog, RuleEvaluation> pair) => pair.Log().v() == TradeKind.b;

        internal bool IsKindFourth(LogRowPair<TradeLog, RuleEvaluation> pair) => pair.Log().v() == TradeKind.C;

        /// <summary>
        /// Returns Log().M() directly. Like the other pair predicates, it assumes Log() is
        /// non-null.
        /// </summary>
        internal bool HasLogMark(LogRowPair<TradeLog, RuleEvaluation> pair) => pair.Log().M();
    }
}
