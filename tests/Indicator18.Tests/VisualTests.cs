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

        static bool Is(Color p, int a, int r, int g, int b) => Math.Abs(p.A - a) <= 3 && Math.Abs(p.R - r) <= 3 && Math.Abs(p.G - g) <= 3 && Math.Abs(p.B - b) <= 3;

        static int Y(TestHost host, double price) => (int)Math.Round(host.Chart.MainWindow.GetChartY(price));

        // A host of 200 bars past the licence wall, with the settings switched as a user would.
        static TestHost Licensed(params SettingItem[] settings)
        {
            var host = new TestHost(200);
            host.PassLicenceGate();
            if (settings.Length > 0) host.Indicator.Settings = settings;
            return host;
        }

        // Entry at the bar's close, stop 2 below, targets 3 and 5 above (a short, side -1: mirrored),
        // stored on the bar as the closed-bar trade-price step stores a fired rule.
        static App.Planning.IndicatorState WithTradePrices(App.Planning.IndicatorState s, int side = 1)
        {
            var rule = new Contracts.RuleEvaluation { EntryPrice = s.Close, StopPrice = s.Close - 2 * side, TargetPrice = s.Close + 3 * side, Target2Price = s.Close + 5 * side };
            typeof(Indicator18).GetMethod("StoreTradePricesOnSnapshot", All).Invoke(null, new object[] { s, rule });
            return s;
        }

        [Fact]
        public void TopCenterPanel_PaintsThePanelTextOfTheLatestClosedBarAtTheTopCentre()
        {
            using var host = Licensed();
            using var frame = host.Paint();
            // The panel speaks for the newest closed bar (198; 199 is forming).
            var render = TestHost.Get<object>(host.Indicator, "renderEngine");
            var panel = (Model.StrategyConfig)render.GetType().GetMethod("RenderPanel").Invoke(render, new object[] { RenderSnapshot(host) });
            Assert.Same(Engine(host).OrdersById[198], panel.gdw);
            // A rounded dark card (alpha 170 over the black chart) 12 px below the top, centred: the fill shows above the text.
            using var bare = PaintTests.Frame(host, new SettingItem("Show panel", false));
            Assert.True(Is(frame.GetPixel(450, 15), 255, 13, 13, 13), frame.GetPixel(450, 15).ToString());
            Assert.Equal(0, PaintTests.Diff(frame, bare, 5, 450, 450));
            Assert.Equal(0, PaintTests.Diff(frame, bare, 300, 450, 450));
        }

        [Fact]
        public void JudgmentLines_ProfileTheCompositeLevelsInAStripAtTheRightWithTheirPocInGold()
        {
            using var host = Licensed(new SettingItem("Show judgment lines", true));
            // The composite stays empty on these bars through the start, so its profile is put in.
            var composite = TestHost.Get<Trading.StrategyState>(host.Indicator, "compositeEngine");
            composite.Last = new Model.PositionState();
            composite.Last.PriceVolume[6005] = 10;
            composite.Last.PriceVolume[6006] = 40;
            composite.Last.PriceVolume[6007] = 20;

            using var bmp = host.Paint();
            using var bare = PaintTests.Frame(host, new SettingItem("Show judgment lines", false));
            // Strip: an eighth of 900 px (112) ending 4 px from the right edge, on a dark backdrop (4, 4, 8 at alpha 120).
            bool Backdrop(int x, int y) { Color b = bare.GetPixel(x, y); return Is(bmp.GetPixel(x, y), 255, (b.R * 135 + 480) / 255, (b.G * 135 + 480) / 255, (b.B * 135 + 960) / 255); }
            Assert.True(Backdrop(785, 2) && PaintTests.Diff(bmp, bare, 2, 785, 785) > 0);
            Assert.Equal(0, PaintTests.Diff(bmp, bare, 2, 700, 700));
            // Over the backdrop the POC bar is gold and 90% of the strip long (100 px); the lowest
            // level, a quarter of the POC volume, is 25 px long and green or blue, not gold.
            int yPoc = Y(host, 6006) + 1, yLow = Y(host, 6005) + 1;
            var poc = bmp.GetPixel(784 + 99, yPoc);
            Assert.True(poc.R > 150 && poc.G > 130 && poc.B < 40, poc.ToString());
            var low = bmp.GetPixel(784 + 20, yLow);
            Assert.True(low.R < 100 && Math.Max(low.G, low.B) > 80, low.ToString());
            Assert.True(Backdrop(784 + 30, yLow));
        }

        [Fact]
        public void StateBadgeAndTrajectory_ShowTheLatestSignalBarsStateAndItsTradePath()
        {
            using var host = Licensed(new SettingItem("Show judgment lines", true));
            var latest = RenderSnapshot(host).Signals.Last();
            Assert.Equal(1, latest.gpb);

            // Without trade prices there is no trajectory; the badge still shows the state.
            using var plain = host.Paint();
            using var bare = PaintTests.Frame(host, new SettingItem("Show judgment lines", false));
            Assert.True(PaintTests.Diff(plain, bare, 482, 880, 880) > 0);
            Assert.Equal(0, PaintTests.Diff(plain, bare, 100, 880, 880));
            Assert.Equal(0, PaintTests.Diff(plain, bare, Y(host, latest.Close), 0, 899));

            // No rule fires on this data, so the prices a fired rule stores are put on the bar.
            WithTradePrices(latest);
            using var path = PaintTests.Frame(host, new SettingItem("Show judgment lines", true));
            // Dots three quarters across: the entry (white label colour) and the stop 30 px left (red).
            Color entry = path.GetPixel(676, Y(host, latest.Close) + 1), stop = path.GetPixel(646, Y(host, latest.Close - 2) + 1);
            Assert.True(entry.R > 150 && Math.Abs(entry.R - entry.B) < 30, entry.ToString());
            Assert.True(stop.R > stop.G + 80, stop.ToString());
        }

        [Fact]
        public void TradePriceLines_RunFromTheEntryBarToTheRightEdgeWhileTheTradeIsOpen()
        {
            using var host = Licensed();
            // No rule fires on this data, so the prices a fired rule stores are put on the bar.
            var entry = WithTradePrices(RenderSnapshot(host).Signals.Last());
            using var bmp = host.Paint();
            using var bare = PaintTests.Frame(host, new SettingItem("Show trade history", false));
            // Bar 198 is the second newest (8 px bars): the red dashed stop line runs from its
            // centre at 888 to 898, and nothing else is on its row.
            int y = Y(host, entry.Close - 2);
            Assert.True(Enumerable.Range(885, 13).Any(x => bmp.GetPixel(x, y) is var c && c.R > c.G + 100));
            Assert.Equal(0, PaintTests.Diff(bmp, bare, y, 0, 879));

            // A short trade opened on the bar before, its stop not reached, is reversed by this long
            // entry: the new trade's lines are drawn all the same.
            var signals = RenderSnapshot(host).Signals;
            WithTradePrices(signals[signals.Count - 2], -1).gpb = -1;
            using var reversed = PaintTests.Frame(host, new SettingItem("Show trade history", true));
            Assert.True(Enumerable.Range(885, 13).Any(x => reversed.GetPixel(x, y) is var c && c.R > c.G + 100));
        }

        [Fact]
        public void VisualSignalLine_IsRegisteredFromTheSavedBarAndTurnsHistoricalAfterItsExpiry()
        {
            using var host = Licensed(new SettingItem("Use visual state split for signal lines", true), new SettingItem("Show signal lines", true));
            var ind = host.Indicator;
            var engine = Engine(host);
            // The pipeline hands each saved closed-bar snapshot on; the evaluator sets no signal
            // fields on it, so this one is given a signal.
            var onSaved = (Action<App.Planning.IndicatorState>)F(F(F(TestHost.Get<object>(ind, "signalEvaluationEngine"), "evaluator"), "dependencies"), "OnBarSaved");
            var s = engine.OrdersById[198];
            s.HasSignal = true; s.AbsIndex = 198; s.ExpiryAbsIndex = 198; s.SignalPrice = s.Close;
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
            Assert.Same(line, Assert.Single(RenderSnapshot(host).HistoricalLines));

            using var bmp = host.Paint();
            using var bare = PaintTests.Frame(host, new SettingItem("Show signal lines", false));
            Assert.True(PaintTests.Diff(bmp, bare, Y(host, s.Close), 860, 899) > 0);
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
