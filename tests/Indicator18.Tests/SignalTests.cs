using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Contracts;
using TradingPlatform.BusinessLayer;
using TradingPlatform.BusinessLayer.Chart;
using Xunit;

namespace Indicator18.Tests
{
    // Signal engine, rules, auto-trade intent, exports, flux patterns, presets and the settings dialog.
    public class SignalTests
    {
        const BindingFlags All = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        // A field or property of any visibility.
        static object G(object o, string name) =>
            (object)o.GetType().GetField(name, All)?.GetValue(o) ?? o.GetType().GetProperty(name, All).GetValue(o);


        static Trading.StrategyContext Engine(TestHost host) => TestHost.Get<Trading.StrategyContext>(host.Indicator, "signalEngine");

        static HistoryItemBar Bar(TestHost host, int abs) => (HistoryItemBar)host.History[abs, SeekOriginHistory.Begin];

        [Fact]
        public void ClosedBars_FlowThroughSignalEngineMtfFramesAndRenderSnapshot()
        {
            using var host = new TestHost(200);
            var engine = Engine(host);
            // Bars 0..198 are closed (199 is forming): one state each, carrying the bar's prices
            // (the test bars' low is never their open).
            Assert.Equal(Enumerable.Range(0, 199), engine.OrdersById.Keys.OrderBy(k => k));
            foreach (int i in new[] { 0, 77, 198 })
            {
                var s = engine.OrdersById[i];
                Assert.Equal(Bar(host, i).Close, s.Close);
                Assert.Equal(Bar(host, i).Open, s.Open);
                Assert.Equal(Bar(host, i).Low, s.Low);
            }

            // The 15-minute frame is built from the symbol's history: 14:30 .. 17:49 gives 14 buckets,
            // of which the last is still forming; each closed bucket closes at its 15th minute.
            var frames = G(G(TestHost.Get<object>(host.Indicator, "mtfController"), "context"), "Frames");
            var m15 = G(frames, "Tertiary");
            Assert.Equal(14, ((HistoricalData)G(m15, "History")).Count);
            var states = (IDictionary)G(m15, "States");
            Assert.Equal(13, states.Count);
            Assert.Contains(states.Values.Cast<App.Planning.IndicatorState>(), st => st.Close == Bar(host, 14).Close);
            Assert.Equal(Period.MIN5, G(G(frames, "Secondary"), "Period"));

            // Every closed bar is evaluated by L1, L2, S1 and S2 on its own snapshot.
            var rows = (IReadOnlyList<RuleEvaluation>)TestHost.Call(host.Indicator, "EvaluateBacktestAllRulesForHistory", 10, false);
            Assert.Equal(40, rows.Count);
            Assert.Equal(new[] { RuleId.L1, RuleId.L2, RuleId.S1, RuleId.S2 }, rows.Take(4).Select(r => r.Rule).ToArray());
            Assert.Equal(Bar(host, 198).Close, rows.Last().Context.Close);
            // Over 40 bars (the band's 20 closes all from the evaluation) a bar's band is expanding
            // when its Bollinger width is over 5% above the bar before's. The newest bar widens from
            // the narrowest width of its window and closes higher: a compression breakout, which a
            // second evaluation of that bar keeps.
            var bars = ((IReadOnlyList<RuleEvaluation>)TestHost.Call(host.Indicator, "EvaluateBacktestAllRulesForHistory", 40, false))
                .Where(r => r.Rule == RuleId.L1).Select(r => r.Context).ToArray();
            for (int i = 1; i < bars.Length; i++)
                Assert.Equal(bars[i].bk() > bars[i - 1].bk() * 1.05, bars[i].BollingerBandExpanding);
            Assert.True(bars.Last().BollingerBandExpanding);
            Assert.True(bars.Last().CompressionBreakout);
            var again = ((IReadOnlyList<RuleEvaluation>)TestHost.Call(host.Indicator, "EvaluateBacktestAllRulesForHistory", 1, false)).Last().Context;
            Assert.True(again.BollingerBandExpanding && again.CompressionBreakout);

            // A trade in the next minute closes bar 199, which goes through the engine at once.
            host.Trade(6010, 3, true);
            Assert.Equal(200, engine.hlk);
            Assert.Equal(Bar(host, 199).Close, engine.OrdersById[199].Close);

            // The panel snapshot the painters get lists the engine's signal bars.
            var render = TestHost.Get<object>(host.Indicator, "renderEngine");
            var snapshot = (Model.StrategyContext)render.GetType().GetMethod("BuildPanel").Invoke(render, new object[] { true });
            Assert.NotEmpty(snapshot.Signals);
            Assert.All(snapshot.Signals, s => Assert.Same(engine.OrdersById[s.BarIndex], s));
        }

        static TradeFeatureSnapshot ScoredL2Snapshot(TestHost host, int abs)
        {
            var f = Indicator18.TestBuildTradeFeatureSnapshot(host.Indicator, Engine(host).OrdersById[abs], "ES", 0.25, false);
            // A long trend bar: above POC (+1) and VWAP (+1), higher high (+0.6), trend day (+1),
            // compression breakout (+0.8), initiative candle (+0.8), bullish sweep (+0.6) = 5.8.
            f.Poc = f.Close - 2; f.TicksFromPoc = 8;
            f.PriceAboveAvwap = f.HigherHighAfterLowerHighs = f.TrendDay = f.CompressionBreakout = f.InitiativeCandleDetected = f.BookSweepBullish = true;
            f.BollingerBandExpanding = f.SessionCvdAligned = f.RangeAccumulationDetected = f.RejectionConfirmedByNextBar = false;
            // A Hurst exponent between 0.45 and 0.65 neither adds nor takes away.
            TestHost.Set(host.Indicator, "_barHurstH", 0.5);
            return f;
        }

        [Fact]
        public void L2Rule_FiresOnAScoredSnapshotWithLevelsThenCoolsDownAndRespectsGates()
        {
            using var host = new TestHost(60);
            var ind = host.Indicator;

            // The builder carries the bar's own values into the named fields the rules read.
            var raw = Indicator18.TestBuildTradeFeatureSnapshot(ind, Engine(host).OrdersById[40], "ES", 0.25, false);
            Assert.Equal(Bar(host, 40).Close, raw.CurrentPrice);
            Assert.Equal(0.25, raw.TickSize);
            Assert.Equal(40, raw.AbsoluteBarIndex);
            Assert.Equal("ES", raw.Symbol);
            Assert.Equal(Bar(host, 40).TimeLeft, raw.UtcTimestamp);

            // Every L2 evaluation that passes its gates restarts the cooldown, so the closed-bar
            // evaluations of the start are forgotten first.
            TestHost.Set(ind, "_lastL2TriggerAbsIndex", -1);
            var f = ScoredL2Snapshot(host, 40);
            var r = Indicator18.TestEvaluateBacktestRule(ind, f, RuleId.L2);
            Assert.True(r.Eligible);
            Assert.Equal(5.8, r.ConstraintsScore, 6);
            Assert.True(r.Triggered);
            Assert.True(r.Fired());
            Assert.Equal(f.Close, r.EntryPrice);
            Assert.True(r.StopPrice < r.EntryPrice);
            // T2 is at least L2S2MinT2DistanceTicks (8) ticks above the entry.
            Assert.True(r.Target2Price >= r.EntryPrice + 8 * 0.25);

            // Within L2S2MinBarsBetweenTrades (5) of that trigger the rule stays quiet; at 5 it fires again.
            Assert.False(Indicator18.TestEvaluateBacktestRule(ind, ScoredL2Snapshot(host, 44), RuleId.L2).Triggered);
            Assert.True(Indicator18.TestEvaluateBacktestRule(ind, ScoredL2Snapshot(host, 45), RuleId.L2).Triggered);

            // A weak bar is eligible but does not fire; the best-rule pick still returns a rule.
            var weak = ScoredL2Snapshot(host, 55);
            weak.TrendDay = weak.CompressionBreakout = weak.InitiativeCandleDetected = weak.BookSweepBullish = false;
            var w = Indicator18.TestEvaluateBacktestRule(ind, weak, RuleId.L2);
            Assert.True(w.Eligible && !w.Triggered);
            Assert.Equal(2.6, w.ConstraintsScore, 6);

            // The global score floor turns a trigger off; the session gate blocks before any rule.
            ind.GlobalScoreFloor = 9;
            Assert.False(Indicator18.TestEvaluateBacktestRule(ind, ScoredL2Snapshot(host, 52), RuleId.L2).Triggered);
            ind.GlobalScoreFloor = 0;
            // "S1 disabled" shadows the S1 rule alone: its eligible threshold rises to the veto floor.
            ind.S1Disabled = true;
            var counter = ScoredL2Snapshot(host, 50);
            counter.ReturningToExpectedValueZone = true;
            var s1 = Indicator18.TestEvaluateBacktestRule(ind, counter, RuleId.S1);
            Assert.Contains(Resources.TextResources.S1PipelineToken(), s1.ThresholdProfile);
            Assert.True(s1.EligibleThreshold >= 92);
            Assert.DoesNotContain(Resources.TextResources.S1PipelineToken(), Indicator18.TestEvaluateBacktestRule(ind, counter, RuleId.L1).ThresholdProfile ?? "");
            ind.S1Disabled = false;
            ind.SessionGateEnabled = true; ind.SessionGateStartHour = 20;
            var gated = Indicator18.TestEvaluateBestBacktestRule(ind, ScoredL2Snapshot(host, 58));
            Assert.True(gated.GateBlocked);
            Assert.Equal(RuleId.None, gated.Rule);
        }

        // Arms a fired rule as the closed-bar intent path does.
        static void Arm(Indicator18 ind, RuleEvaluation rule, App.Planning.IndicatorState snapshot, DateTime armedUtc)
        {
            TestHost.Set(ind, "_pendingRule", rule);
            TestHost.Set(ind, "_pendingSnapshot", snapshot);
            TestHost.Set(ind, "_pendingTickSize", 0.25);
            TestHost.Set(ind, "_pendingDirection", 1);
            TestHost.Set(ind, "_pendingSignalTimeUtc", armedUtc);
            TestHost.Set(ind, "_lastStalkCheckUtc", DateTime.MinValue);
        }

        [Fact]
        public void AutoTradeIntent_ExpiresOnTheUpdateAfter450sAndExecutesWithoutSendingAnOrder()
        {
            using var host = new TestHost(60);
            var ind = host.Indicator;
            ind.AutoTradeL2Enabled = true;
            TestHost.Set(ind, "_lastL2TriggerAbsIndex", -1);
            var fired = Indicator18.TestEvaluateBacktestRule(ind, ScoredL2Snapshot(host, 40), RuleId.L2);
            Assert.True(fired.Fired());

            // A pending entry younger than 450 s survives an update; an older one is dropped by it.
            Arm(ind, fired, Engine(host).OrdersById[40], DateTime.UtcNow.AddSeconds(-400));
            host.Trade(6001, 1, true);
            Assert.Same(fired, TestHost.Get<RuleEvaluation>(ind, "_pendingRule"));
            Arm(ind, fired, Engine(host).OrdersById[40], DateTime.UtcNow.AddSeconds(-451));
            host.Trade(6001, 1, true);
            Assert.Null(TestHost.Get<RuleEvaluation>(ind, "_pendingRule"));

            // Executing goes through the stubbed intent: nothing is submitted, so no position is
            // registered, and the pending entry is cleared.
            ind.ExecutionMode = 3;
            Arm(ind, fired, Engine(host).OrdersById[40], DateTime.UtcNow);
            TestHost.Call(ind, "ExecutePendingSignal");
            Assert.Null(TestHost.Get<RuleEvaluation>(ind, "_pendingRule"));
            Assert.False((bool)G(TestHost.Get<object>(ind, "previewEngine"), "IsMarket"));

            // A registered position outlives a closed bar between its stop (5999.5) and target
            // (6004.5) and is cleared by the closed bar that reaches the target: a long, then a short.
            bool InPosition() => (bool)G(TestHost.Get<object>(ind, "previewEngine"), "IsMarket");
            void CloseBarAt(double price) { host.Trade(price, 1, true); host.Next = host.Next.AddMinutes(1); host.Trade(6001, 1, true); }
            var shortRule = new RuleEvaluation { Rule = RuleId.S2, EntryPrice = fired.EntryPrice, TargetPrice = fired.StopPrice, StopPrice = fired.TargetPrice };
            foreach (var rule in new[] { fired, shortRule })
            {
                TestHost.Call(ind, "RegisterActivePosition", rule, Engine(host).OrdersById[40]);
                CloseBarAt(6001);
                Assert.True(InPosition());
                CloseBarAt(rule.TargetPrice);
                Assert.False(InPosition());
            }
        }

        [Fact]
        public void RuntimeSettings_ApplyTheSymbolPresetAndTheOneMinuteOverlay()
        {
            using var host = new TestHost(60);
            var ind = host.Indicator;
            // Auto mode on ES takes the ES preset; one-minute bars switch the suppression overlay on.
            var rt = (App.Planning.PlanState)TestHost.Call(ind, "ResolveRuntimeSettings");
            Assert.Equal(Resources.TextResources.aKf() + Resources.TextResources.aKk(), rt.Preset);
            Assert.Equal(4.8, rt.AbsorptionMinAttackVolume);
            Assert.Equal(ind.ActiveScoreThreshold + 0.02, rt.ActiveScore, 6);

            // "Force off" leaves the preset as it is.
            ind.OneMinuteSuppressionModeInput = 2;
            rt = (App.Planning.PlanState)TestHost.Call(ind, "ResolveRuntimeSettings");
            Assert.Equal(Resources.TextResources.aKf(), rt.Preset);
            Assert.Equal(ind.ActiveScoreThreshold, rt.ActiveScore, 6);
            Assert.False(rt.OneMinuteSuppressionActive);
        }

        [Fact]
        public void SettingsDialog_ListsEveryInputShowsAllWhenNoTierModuleResolvesAndCachesUntilInvalidated()
        {
            using var host = new TestHost(30);
            var ind = host.Indicator;
            int inputs = typeof(Indicator18).GetFields(BindingFlags.Public | BindingFlags.Instance).Count(f => f.GetCustomAttribute<InputParameterAttribute>() != null);
            var items = ind.Settings;
            Assert.Equal(inputs, items.Count);
            Assert.All(items, i => Assert.True(i.Visible));

            // Within the cache second the getter hands out the cached values; invalidating rebuilds.
            TestHost.Set(ind, "_cachedSettingsUtc", DateTime.UtcNow);
            ind.StopDistanceTicks = 33;
            Assert.Equal(10, ind.Settings.Single(i => i.Name == "Stop distance (ticks)").Value);
            ind.InvalidateSettingsCache();
            Assert.Equal(33, ind.Settings.Single(i => i.Name == "Stop distance (ticks)").Value);
        }

        [Fact]
        public void ReplayProof_WritesTheEventCountOfTheRange()
        {
            using var host = new TestHost(30);
            var ind = host.Indicator;
            DateTime from = Bar(host, 5).TimeLeft, to = Bar(host, 14).TimeLeft;
            Assert.False(ind.TryRunDeterministicReplay(host.History, from, to, "ES").IsActive);

            ind.DeterministicReplayMode = true;
            var proof = ind.TryRunDeterministicReplay(host.History, from, to, "ES");
            string path = proof.Tag;
            try
            {
                Assert.True(proof.IsActive);
                Assert.Equal(10, proof.Major);
                Assert.Contains("EventsReplayed=10 Mismatches=0", File.ReadAllText(path));
                Assert.False(ind.TryRunDeterministicReplay(host.History, to.AddDays(1), to.AddDays(2), "ES").IsActive);
            }
            finally { File.Delete(path); }
        }

    }

    // Each start writes the symbol's export files and the flux root comes from a process-wide
    // environment variable, so these run alone.
    [CollectionDefinition(nameof(SignalFileTests), DisableParallelization = true)]
    public class SignalFilesCollection { }

    [Collection(nameof(SignalFileTests))]
    public class SignalFileTests
    {
        static HistoryItemBar Bar(TestHost host, int abs) => (HistoryItemBar)host.History[abs, SeekOriginHistory.Begin];
        static object G(object o, string name) => o.GetType().GetProperty(name)?.GetValue(o) ?? o.GetType().GetField(name).GetValue(o);

        [Fact]
        public void FluxJson_TemplateIsWrittenOnFirstUseParsedToOnePatternAndReparsedAfterAnEdit()
        {
            using var host = new TestHost(30);
            host.AllowModules(Trading.ComponentRegistry.ComponentRule.Level9);   // flux patterns belong to no tier
            var ind = host.Indicator;
            string root = Path.Combine(Path.GetTempPath(), "i18flux" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable(Resources.TextResources.r(), root);
            // Each closed bar evaluates the built-in presets and the patterns of the JSON file.
            void CloseBar() { host.Next = host.Next.AddMinutes(1); host.Trade(6001, 1, true); }
            IList Patterns() => TestHost.Get<IList>(ind, "_fluxJsonPatterns");
            try
            {
                ind.FluxEngineEnabled = ind.FluxJsonConfigEnabled = true;
                CloseBar();
                string path = Path.Combine(root, Resources.TextResources.DataFolderName(), Resources.TextResources.HR(), Resources.TextResources.qy());
                Assert.Equal(Resources.TextResources.Ro(), File.ReadAllText(path));
                Assert.Equal(Resources.TextResources.gm(), G(Assert.Single(Patterns().Cast<object>()), "Name"));

                // An edit with two entries, one without its required first block, yields one pattern.
                File.WriteAllText(path, "{\"qz\":[{\"gm\":\"p1\",\"RB\":{\"RD_UU\":\"and\",\"RE\":[{\"Re\":\"RF\"},{\"Re\":\"Rf\"}]}},{\"gm\":\"p2\",\"Rb\":{\"Re\":\"RF\"}},]}");
                File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddMinutes(1));
                CloseBar();
                var p1 = Assert.Single(Patterns().Cast<object>());
                Assert.Equal("p1", G(p1, "Name"));
                Assert.Equal(2, ((IList)G(G(p1, "Root"), "Children")).Count);
            }
            finally
            {
                Environment.SetEnvironmentVariable(Resources.TextResources.r(), null);
                try { Directory.Delete(root, true); } catch { }
            }
        }

        [Fact]
        public void Exports_UserRectanglesAndEngineLvnLevelsAreWrittenToDocuments()
        {
            using var host = new TestHost(30);
            var ind = host.Indicator;
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), Resources.TextResources.Dk());
            string boxes = Path.Combine(dir, "ES" + Resources.TextResources.aIE()), lvn = Path.Combine(dir, "ES" + Resources.TextResources.aIi());
            try
            {
                var box = new RectangleDrawing();
                box.SetPoint(0, Bar(host, 3).TimeLeft, 6003);
                box.SetPoint(1, Bar(host, 9).TimeLeft, 5999.5);
                host.Chart.Drawings.Add(box);
                host.Trade(6001, 1, true);
                // The newest closed bar carries an LVN band. Both exports throttle themselves;
                // clearing their stamps lets the next tick run them.
                var state = TestHost.Get<Trading.StrategyContext>(ind, "signalEngine").OrdersById[29];
                state.BO = 6002; state.Bo = 6000;
                TestHost.Set(ind, "_lastBoxCheckUtc", DateTime.MinValue);
                TestHost.Set(ind, "_lastEngineLvnTickUtc", DateTime.MinValue);
                host.Trade(6001.25, 1, true);

                var rows = File.ReadAllLines(boxes);
                Assert.Equal(2, rows.Length);
                Assert.StartsWith("1" + Resources.TextResources.aT() + "6003", rows[1]);
                Assert.Contains(box.Id, rows[1]);
                var levels = File.ReadAllLines(lvn);
                Assert.Equal(2, levels.Length);
                Assert.Contains("6001", levels[1]);
            }
            finally { File.Delete(boxes); File.Delete(lvn); }
        }
    }
}
