using System;
using System.Drawing;
using System.Linq;
using System.Reflection;
using TradingPlatform.BusinessLayer;
using Xunit;

namespace Indicator18.Tests
{
    // The signal-engine visuals painted past the licence wall (top-centre panel, judgment lines,
    // state badge, expected trajectory, trade price lines, visual signal lines) and the sound-file
    // pickers of the settings list.
    public class VisualTests
    {
        const BindingFlags All = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        static object F(object o, string n) => o.GetType().GetField(n, All).GetValue(o);

        static Trading.StrategyContext Engine(TestHost host) => TestHost.Get<Trading.StrategyContext>(host.Indicator, "signalEngine");

        // The render snapshot as OnPaintChart builds it for the main window.
        static Model.StrategyContext RenderSnapshot(TestHost host)
        {
            var render = TestHost.Get<object>(host.Indicator, "renderEngine");
            return (Model.StrategyContext)render.GetType().GetMethod("BuildPanel").Invoke(render, new object[] { true });
        }

        static Bitmap Draw(TestHost host, string painter, params object[] more)
        {
            host.Chart.MainWindow.FitPrices();
            var bmp = new Bitmap(900, 500);
            using (var g = Graphics.FromImage(bmp))
                TestHost.Call(host.Indicator, painter, new object[] { g, host.Chart.MainWindow }.Concat(more).ToArray());
            return bmp;
        }

        static bool Is(Color p, int a, int r, int g, int b) => Math.Abs(p.A - a) <= 3 && Math.Abs(p.R - r) <= 3 && Math.Abs(p.G - g) <= 3 && Math.Abs(p.B - b) <= 3;

        static bool RowHas(Bitmap bmp, int y, int x0, int x1, int a, int r, int g, int b) =>
            Enumerable.Range(x0, x1 - x0 + 1).Any(x => Is(bmp.GetPixel(x, y), a, r, g, b));

        static int Y(TestHost host, double price) => (int)Math.Round(host.Chart.MainWindow.GetChartY(price));

        // Entry at the bar's close, stop 2 below, targets 3 and 5 above, stored on the bar as the
        // closed-bar trade-price step stores a fired rule.
        static App.Planning.IndicatorState WithTradePrices(App.Planning.IndicatorState s)
        {
            var rule = new Contracts.RuleEvaluation { EntryPrice = s.b, StopPrice = s.b - 2, TargetPrice = s.b + 3, Target2Price = s.b + 5 };
            typeof(Indicator18).GetMethod("StoreTradePricesOnSnapshot", All).Invoke(null, new object[] { s, rule });
            return s;
        }

        [Fact]
        public void TopCenterPanel_PaintsThePanelTextOfTheLatestClosedBarAtTheTopCentre()
        {
            using var host = new TestHost(200);
            var render = TestHost.Get<object>(host.Indicator, "renderEngine");
            var panel = (Model.StrategyConfig)render.GetType().GetMethod("RenderPanel").Invoke(render, new object[] { RenderSnapshot(host) });
            // The panel speaks for the newest closed bar (198; 199 is forming).
            Assert.Same(Engine(host).OrdersById[198], panel.gdw);
            Assert.NotEmpty(panel.Lines);

            var bmp = Draw(host, "DrawTopCenterPanel", panel);
            // A rounded dark card 12 px below the top, centred: the fill shows above the text.
            Assert.True(Is(bmp.GetPixel(450, 15), 170, 20, 20, 20));
            Assert.Equal(0, bmp.GetPixel(450, 5).A);
            Assert.Equal(0, bmp.GetPixel(450, 300).A);
        }

        [Fact]
        public void JudgmentLines_ProfileTheCompositeLevelsInAStripAtTheRightWithTheirPocInGold()
        {
            using var host = new TestHost(200);
            var composite = TestHost.Get<Trading.StrategyState>(host.Indicator, "compositeEngine");
            composite.Last = new Model.PositionState();
            composite.Last.PriceVolume[6005] = 10;
            composite.Last.PriceVolume[6006] = 40;
            composite.Last.PriceVolume[6007] = 20;

            var bmp = Draw(host, "DrawJudgmentLevelLines");
            // Strip: an eighth of 900 px (112) ending 4 px from the right edge, on a dark backdrop.
            Assert.True(Is(bmp.GetPixel(785, 2), 120, 4, 4, 8));
            Assert.Equal(0, bmp.GetPixel(700, 2).A);
            // Over the backdrop the POC bar is gold and 90% of the strip long (100 px); the lowest
            // level, a quarter of the POC volume, is 25 px long and green or blue, not gold.
            int yPoc = Y(host, 6006) + 1, yLow = Y(host, 6005) + 1;
            var poc = bmp.GetPixel(784 + 99, yPoc);
            Assert.True(poc.R > 200 && poc.G > 170 && poc.B < 30);
            var low = bmp.GetPixel(784 + 20, yLow);
            Assert.True(low.A > 150 && low.R < 100 && Math.Max(low.G, low.B) > 100);
            Assert.True(Is(bmp.GetPixel(784 + 30, yLow), 120, 4, 4, 8));
        }

        [Fact]
        public void StateBadgeAndTrajectory_ShowTheLatestSignalBarsStateAndItsTradePath()
        {
            using var host = new TestHost(200);
            var snapshot = RenderSnapshot(host);
            var latest = snapshot.Signals.Last();
            Assert.Equal(1, latest.gpb);

            // Without trade prices there is no trajectory; the badge still shows the state.
            var plain = Draw(host, "DrawExpectedTrajectory", snapshot);
            Assert.Equal(0, Enumerable.Range(0, 900).Count(x => plain.GetPixel(x, Y(host, latest.b)).A != 0));
            var badge = Draw(host, "DrawCurrentStateBadge", snapshot);
            Assert.True(Is(badge.GetPixel(880, 482), 210, 8, 8, 14));
            Assert.Equal(0, badge.GetPixel(880, 100).A);

            WithTradePrices(latest);
            var path = Draw(host, "DrawExpectedTrajectory", snapshot);
            // Dots three quarters across: the entry (white label colour) and the stop 30 px left (red).
            Assert.True(Is(path.GetPixel(676, Y(host, latest.b) + 1), 220, 255, 255, 255));
            Assert.True(Is(path.GetPixel(646, Y(host, latest.b - 2) + 1), 200, 220, 70, 70));
        }

        [Fact]
        public void TradePriceLines_RunFromTheEntryBarToTheRightEdgeWhileTheTradeIsOpen()
        {
            using var host = new TestHost(200);
            var snapshot = RenderSnapshot(host);
            var entry = WithTradePrices(snapshot.Signals.Last());

            // As the paint path does: lifecycle markers first, then each signal's lines.
            TestHost.Call(host.Indicator, "BuildTradeLifecycleMarkers");
            host.Chart.MainWindow.FitPrices();
            var bmp = new Bitmap(900, 500);
            using (var g = Graphics.FromImage(bmp))
                foreach (var s in snapshot.Signals) TestHost.Call(host.Indicator, "DrawTradePriceLines", g, host.Chart.MainWindow, s, 1.0f);
            // Bar 198 is the second newest (8 px bars): the red dashed stop line runs from its
            // centre at 888 to 898, and nothing else is on its row.
            Assert.True(RowHas(bmp, Y(host, entry.b - 2), 885, 897, 200, 220, 50, 50));
            Assert.Equal(0, Enumerable.Range(0, 880).Count(x => bmp.GetPixel(x, Y(host, entry.b - 2)).A != 0));
        }

        [Fact]
        public void VisualSignalLine_IsRegisteredFromTheSavedBarAndTurnsHistoricalAfterItsExpiry()
        {
            using var host = new TestHost(200);
            var ind = host.Indicator;
            ind.UseVisualStateSplit = ind.ShowSignalLines = true;
            var engine = Engine(host);
            // The pipeline hands each saved closed-bar snapshot on; this one carries a signal.
            var onSaved = (Action<App.Planning.IndicatorState>)F(F(F(TestHost.Get<object>(ind, "signalEvaluationEngine"), "evaluator"), "dependencies"), "OnBarSaved");
            var s = engine.OrdersById[198];
            s.HasSignal = true; s.AbsIndex = 198; s.ExpiryAbsIndex = 198; s.SignalPrice = s.b;
            s.Strength = Model.SignalStrength.Strong;
            onSaved(s);
            var line = Assert.Single(engine.Fills);
            Assert.Equal(Model.LineState.Active, line.State);
            Assert.Same(line, engine.Positions[s.Band]);

            // Bar 199 closes: past the expiry the line turns historical and leaves its band.
            host.Trade(6010, 3, true);
            Assert.Equal(Model.LineState.Historical, line.State);
            Assert.Equal(199, line.StateAbsIndex);
            Assert.Empty(engine.Positions);

            var snapshot = RenderSnapshot(host);
            Assert.Same(line, Assert.Single(snapshot.HistoricalLines));
            var bmp = Draw(host, "DrawVisualSignalLines", snapshot);
            Assert.True(Enumerable.Range(860, 40).Any(x => bmp.GetPixel(x, Y(host, s.b)).A != 0));
        }

        [Fact]
        public void SettingsList_OffersTheFourSoundFilesAsFilePickersWithTheirValues()
        {
            using var host = new TestHost(30);
            var ind = host.Indicator;
            ind.AggressionBucketSoundSellFile = "sell.wav";
            ind.InvalidateSettingsCache();
            var items = ind.Settings;
            var pickers = items.OfType<SettingItemFile>().ToList();
            Assert.Equal(new[] { "AggressionSoundBuyFile", "AggressionSoundSellFile", "PowerTradesSoundBuyFile", "PowerTradesSoundSellFile" }, pickers.Select(p => p.Name).OrderBy(n => n, StringComparer.Ordinal));
            Assert.Equal("sell.wav", pickers.Single(p => p.Name == "AggressionSoundSellFile").Value);
            Assert.Equal(ind.BigTradeSoundBuyFile, pickers.Single(p => p.Name == "PowerTradesSoundBuyFile").Value);
            Assert.All(pickers, p => Assert.True(p.Visible));
            Assert.Equal(typeof(Indicator18).GetFields().Count(f => f.GetCustomAttribute<InputParameterAttribute>() != null), items.Count);
        }
    }
}
