using System;
using System.Drawing;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using TradingPlatform.BusinessLayer;
using TradingPlatform.BusinessLayer.Chart;
using TradingPlatform.BusinessLayer.Native;
using Xunit;

namespace Indicator18.Tests
{
    // The DOM is rule L17, which only the Custom tier holds, and the build is Pro: each test lets
    // the tier hold it and switches the ladder on as a user would (on the chart panel; OpenWindow
    // moves it to its window); the chart updates (each pushed trade, or a tick) build the book,
    // publish it and drive the DOM window.
    public class DomTests
    {
        const double Tick = 0.25;

        static TestHost DomHost()
        {
            var h = new TestHost();
            h.AllowModules(Trading.ComponentRegistry.ComponentRule.Level17);
            h.Indicator.DomLadderEnabled = true;
            h.Indicator.DomSurface = 1;
            h.Indicator.Update(UpdateReason.NewTick);
            return h;
        }

        static void Book(TestHost h, double bid, double ask, params double[] sizes)
        {
            for (int i = 0; i < sizes.Length / 2; i++)
            {
                h.Symbol.PushLevel2(new Level2Quote(QuotePriceType.Bid, bid - i * Tick, sizes[2 * i]));
                h.Symbol.PushLevel2(new Level2Quote(QuotePriceType.Ask, ask + i * Tick, sizes[2 * i + 1]));
            }
        }

        static T Wait<T>(Func<T> get) where T : class
        {
            for (int i = 0; i < 200; i++) { var v = get(); if (v != null) return v; Thread.Sleep(50); }
            return null;
        }

        // The snapshot of the next chart tick (a publish is at most every 33 ms, the MBO poll 250 ms).
        static Indicator18.DomSnapshot Snap(TestHost h, int ms = 40)
        {
            Thread.Sleep(ms);
            h.Indicator.Update(UpdateReason.NewTick);
            return TestHost.Get<Indicator18.DomSnapshot>(h.Indicator, "_domSnap");
        }

        static int Row(Indicator18.DomSnapshot s, double price) => (int)(Math.Round(price / Tick) - s.wLo);

        [Fact]
        public void Engine_BuildsTheBookAndPrintsFromTheFeed()
        {
            using var h = DomHost();
            Book(h, 5999.75, 6000.00, 10, 15, 20, 5, 30, 8);
            h.Trade(6000.00, 3, true);
            h.Trade(6000.00, 4, true);
            h.Trade(5999.75, 2, false);
            var s = Snap(h);
            Assert.Equal(10, s.sums[Row(s, 5999.75)]);
            Assert.Equal(30, s.sums[Row(s, 5999.25)]);
            Assert.Equal(15, s.cumBid[Row(s, 6000.00)]);
            Assert.Equal(8, s.cumBid[Row(s, 6000.50)]);
            Assert.Equal(Math.Round(5999.75 / Tick), s.afterRange);
            Assert.Equal(Math.Round(6000.00 / Tick), s.closeRange);
            Assert.Equal(7, s.M[Row(s, 6000.00)]);
            Assert.Equal(2, s.buyTr[Row(s, 6000.00)]);
            Assert.Equal(2, s.m[Row(s, 5999.75)]);
            Assert.Equal(0, s.m[Row(s, 6000.00)]);
        }

        static void Order(TestHost h, string id, QuotePriceType side, double px, double size) =>
            h.Symbol.PushLevel2(new Level2Quote(side, px, size, id) { Closed = size <= 0 });

        [Fact]
        public void Mbo_OrderRowsCountPerLevelAndPublishTheQueueBehindTheAggregateBook()
        {
            using var h = DomHost();
            var ind = h.Indicator;
            ind.DomMboSegments = true;
            Book(h, 5999.75, 6000.00, 10, 15);
            Order(h, "101", QuotePriceType.Bid, 5999.75, 4);
            Order(h, "102", QuotePriceType.Bid, 5999.75, 6);
            Order(h, "201", QuotePriceType.Ask, 6000.00, 15);
            var s = Snap(h, 300);
            int b = Row(s, 5999.75), a = Row(s, 6000.00);
            Assert.Equal((2, 1), (s.cumCovCntBid[b], s.cumCovCntAsk[a]));
            var k = ind.DomMboPublished;
            Assert.Equal(new[] { 4.0, 6.0 }, k.bSize.Skip(k.bsIdx[b]).Take(k.bsCnt[b]));
            Assert.Equal(new[] { 15.0 }, k.aSize.Skip(k.asIdx[a]).Take(k.asCnt[a]));
            Assert.Equal((3, 2), (k.OrderCount, k.LevelCount));

            // A closed order leaves both the level count and the queue.
            Order(h, "101", QuotePriceType.Bid, 5999.75, 0);
            s = Snap(h, 300);
            Assert.Equal(1, s.cumCovCntBid[b]);
            k = ind.DomMboPublished;
            Assert.Equal(new[] { 6.0 }, k.bSize.Skip(k.bsIdx[b]).Take(k.bsCnt[b]));
        }

        // On the window surface a chart tick opens the DOM window on its own thread (DomWinChartTick),
        // after it has published the book (at most every 33 ms).
        static Form OpenWindow(TestHost h) => OpenWindow(h.Indicator);
        static Form OpenWindow(Indicator18 ind)
        {
            ind.DomSurface = 0;
            Thread.Sleep(40);
            ind.Update(UpdateReason.NewTick);
            var f = Wait(() => TestHost.Get<Form>(ind, "_domWinForm") is var x && x != null && x.IsHandleCreated ? x : null);
            Assert.NotNull(f);
            return f;
        }

        // Chart ticks until the window's own paints (every 250 ms) show what the test waits for.
        static bool Shown(TestHost h, Func<bool> done) =>
            Wait(() => { h.Indicator.Update(UpdateReason.NewTick); return done() ? "" : null; }) != null;

        // The window's session-volume column at a price, as its last paint built the rows.
        static double Vol(Form f, double price)
        {
            var r = TestHost.Get<Indicator18.DomLadderRows>(f, "rowCache");
            long i = r.step > 0 ? ((long)Math.Round(price / Tick) - r.firstTk) / r.step : -1;
            return i >= 0 && i < r.nRows && i < r.attrVolume.Length ? r.attrVolume[i] : -1;
        }

        [Fact]
        public void SessionVolume_LoadsAFinishedSessionFromHistoryAndKeepsItOnDisk()
        {
            // A custom session that closed an hour ago, with the prints in it, and the window's
            // session-volume column on.
            DateTime now = DateTime.UtcNow;
            TestHost Host()
            {
                var h = DomHost();
                h.Indicator.DomSessionScope = 2;
                h.Indicator.DomSessionOpen = now.AddHours(-3).ToString("HH:mm");
                h.Indicator.DomSessionClose = now.AddHours(-1).ToString("HH:mm");
                h.Indicator.DomColVolume = true;
                Book(h, 5999.75, 6000.00, 10, 15);
                return h;
            }
            var h1 = Host();
            string path = (string)TestHost.Call(h1.Indicator, "DomSvaDiskPath", TestHost.Call(h1.Indicator, "DomSvaDiskKey", "ES", Tick));
            System.IO.File.Delete(path);
            try
            {
                using (h1)
                {
                    h1.Next = now.AddHours(-2);
                    h1.Trade(6000.00, 3, true);
                    h1.Trade(6000.00, 4, false);
                    h1.Trade(5999.75, 2, false);
                    // The loader thread reads the session from the MIN1 history and its volume analysis.
                    var f = OpenWindow(h1);
                    Assert.True(Shown(h1, () => Vol(f, 6000.00) > 0));
                    Assert.Equal((7.0, 2.0, 0.0), (Vol(f, 6000.00), Vol(f, 5999.75), Vol(f, 6000.25)));
                    Assert.NotNull(Wait(() => System.IO.File.Exists(path) ? path : null));
                }
                // The finished session was written to the disk cache: a new chart, whose symbol has
                // no prints of that session, shows it from the file.
                TestHost.Get<System.Collections.IDictionary>(typeof(Indicator18), "s_svaDisk").Clear();
                using var h2 = Host();
                var f2 = OpenWindow(h2);
                Assert.True(Shown(h2, () => Vol(f2, 6000.00) > 0));
                Assert.Equal((7.0, 2.0), (Vol(f2, 6000.00), Vol(f2, 5999.75)));
            }
            finally { System.IO.File.Delete(path); }
        }

        // The copy of the flow that the window's flow panel painted from, once it holds what the test waits for.
        static Indicator18.BufferSet Flow(TestHost h, Form f, Func<Indicator18.BufferSet, bool> done)
        {
            var m = TestHost.Get<Indicator18.BufferSet>(TestHost.Get<object>(f, "levelCache"), "options");
            return Shown(h, () => done(m)) ? m : null;
        }

        static List<(long T, long Tk, float Buy, float Sell)> Dots(Indicator18.BufferSet m) =>
            Enumerable.Range(0, (int)m.tradeTotal).Select(i => (m.tradeTimes[i], m.tradePriceTicks[i], m.tradeBuySizes[i], m.tradeSellSizes[i])).ToList();

        [Fact]
        public void FlowHeat_RecordsTradesAndDepthPerInterval_AndSurvivesARestartThroughItsFile()
        {
            string path = (string)typeof(Indicator18).GetMethod("DomFlowPath", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { "ES" });
            System.IO.File.Delete(path);
            try
            {
                var h = DomHost();
                h.Indicator.DomWindowFlowPanel = true;
                Book(h, 5999.75, 6000.00, 10, 15);
                var f = OpenWindow(h);
                h.Trade(6000.00, 3, true);
                h.Trade(6000.00, 4, false);
                h.Trade(5999.75, 2, false);
                // One dot per price and interval (the prints may straddle an interval's end):
                // 6000.00 with 3 bought and 4 sold, 5999.75 with 2 sold.
                var m = Flow(h, f, x => x.tradeSellSizes.Take((int)x.tradeTotal).Sum() == 6);
                var dots = Dots(m);
                Assert.Equal(dots.Count, dots.Select(d => (d.T, d.Tk)).Distinct().Count());
                float Sum(double px, bool buy) => dots.Where(d => d.Tk == (long)Math.Round(px / Tick)).Sum(d => buy ? d.Buy : d.Sell);
                Assert.Equal((3f, 4f, 0f, 2f), (Sum(6000.00, true), Sum(6000.00, false), Sum(5999.75, true), Sum(5999.75, false)));
                // Closed intervals, up to the trades' last one (which the file keeps), carry the
                // averaged resting depth: 10 bid, 15 ask somewhere.
                Assert.NotNull(Flow(h, f, x => x.slotStartTicks.Contains(dots.Last().T) && x.buyCells.Contains(10f) && x.sellCells.Contains(15f)));

                // OnClear saves the flow; a new instance on the symbol restores it from the file.
                h.Dispose();
                Assert.True(System.IO.File.Exists(path));
                using var h2 = DomHost();
                h2.Indicator.DomWindowFlowPanel = true;
                Book(h2, 5999.75, 6000.00, 10, 15);
                Assert.Equal(dots, Dots(Flow(h2, OpenWindow(h2), x => x.tradeTotal > 0)));
            }
            finally { System.IO.File.Delete(path); }
        }

        // A symbol name with a path separator, as currency pairs have, is recorded under a file name.
        [Theory, InlineData("ES", "ES"), InlineData("EUR/USD", "EUR_USD")]
        public void Recording_ANewChartReplaysTheRecordedRowsIntoItsEmptyBars(string symbol, string fileName)
        {
            const int bar = 10;
            string path = System.IO.Path.Combine((string)typeof(Indicator18).GetProperty("DomRecordingFolder", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null),
                Resources.TextResources.nZ() + fileName + Resources.TextResources.jI());
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
            // The header and a row in the recorder's order, at the minute of bar 10 (14:40).
            System.IO.File.WriteAllLines(path, new[] { Resources.TextResources.nz(), "2026-12-14T14:40:00,10,12,5,4,6000.25,150,3,2," + Resources.TextResources.bu() + ",0,5999.75,6000,6000.25,0.5" });
            try
            {
                // The closed-bar pass of a chart started on the symbol fills the DOM-less bar of that
                // minute (and its neighbours within a minute) from the recording.
                using var h = new TestHost(symbol: symbol);
                var states = TestHost.Get<Trading.StrategyContext>(h.Indicator, "signalEngine").hlf;
                var st = states[bar];
                Assert.Equal((12, 5.0, 4.0, 6000.25, 150.0, 3, 2, true, false, 5999.75, 6000.0, 6000.25, 0.5),
                    (st.gpf, st.gpg, st.gph, st.P, st.p, st.gpi, st.gpj, st.gpk, st.gpl, st.Q, st.q, st.R, st.r));
                Assert.Equal(12, states[bar + 1].gpf);
                Assert.Equal(0, states[bar + 2].gpf);
            }
            finally { System.IO.File.Delete(path); }
        }

        static bool Green(Color c) => c.G > c.R + 30;
        static bool Red(Color c) => c.R > c.G + 30;

        [Fact]
        public void ChartLadder_AndTapePaintTheBookAndPrints_PopOutMovesTheDomToTheWindow()
        {
            using var h = DomHost();
            h.PassLicenceGate();
            h.Indicator.DomTapePanel = true;
            Book(h, 5999.75, 6000.00, 10, 15, 20, 5);
            h.Trade(6000.00, 3, true);
            h.Trade(5999.75, 2, false);
            Snap(h);
            using var bmp = h.Paint();
            var w = h.Chart.MainWindow;
            // Ladder: bid sizes as bars left of the centre, ask sizes right of it.
            var dl = TestHost.Get<Rectangle>(h.Indicator, "_dlRect");
            Assert.True(dl.Width > 0);
            int mid = dl.Left + dl.Width / 2;
            Assert.True(Green(bmp.GetPixel(mid - 4, (int)w.GetChartY(5999.75))));
            Assert.True(Red(bmp.GetPixel(mid + 4, (int)w.GetChartY(6000.00))));
            Assert.False(Green(bmp.GetPixel(mid - 4, (int)w.GetChartY(6001.50))));
            // Tape: left of the ladder, newest print (a sell) on the first row, the buy below it.
            var dt = TestHost.Get<Rectangle>(h.Indicator, "_dtRect");
            Assert.True(dt.Width > 0 && dt.Right < dl.Left);
            bool Any(int y0, int y1, Func<Color, bool> p)
            {
                for (int x = dt.Left; x < dt.Right; x++) for (int y = y0; y < y1; y++) if (p(bmp.GetPixel(x, y))) return true;
                return false;
            }
            Assert.True(Any(dt.Top + 18, dt.Top + 34, Red));
            Assert.True(Any(dt.Top + 34, dt.Top + 50, Green));

            // A click on the ladder's pop-out button moves the DOM to its window.
            var pop = TestHost.Get<Rectangle>(h.Indicator, "_dlPopRect");
            h.Chart.RaiseMouseClick(pop.X + 5, pop.Y + 5, NativeMouseButtons.Left);
            Assert.Equal(0, h.Indicator.DomSurface);
        }

        [Fact]
        public void Walls_MarkAnOutsizedLevelOfThePlatformBook()
        {
            using var h = new TestHost();
            h.PassLicenceGate();
            h.Indicator.BidAskWallsEnabled = true;
            h.Indicator.WallMinAgeSec = 0;
            // Mean of the ten levels 29, so the floor is 43.5; on the ask side 3 x its mean of 48
            // is the bar, which only the 200 lot at 6001.00 clears.
            Book(h, 5999.75, 6000.00, 10, 10, 10, 10, 10, 10, 10, 10, 10, 200);
            using var bmp = h.Paint();
            // The wall line starts at its first-seen time (now, right of these older bars); its size
            // label sits at the right edge on the wall's price, in the ask colour.
            bool Label(double p)
            {
                int y = (int)Math.Round(h.Chart.MainWindow.GetChartY(p));
                for (int x = 800; x < 900; x++) for (int dy = -4; dy <= 4; dy++) if (Red(bmp.GetPixel(x, y + dy))) return true;
                return false;
            }
            Assert.True(Label(6001.00));
            Assert.False(Label(6000.00));
            Assert.False(Label(5999.75));
        }

        // A frame through the form's own paint, into a bitmap, on the window's thread; then the
        // ladder row of a price as the mouse handlers see it.
        static Bitmap Frame(Form f)
        {
            var bmp = new Bitmap(f.ClientSize.Width, f.ClientSize.Height);
            f.Invoke(new Action(() => f.DrawToBitmap(bmp, new Rectangle(Point.Empty, f.ClientSize))));
            return bmp;
        }

        static Rectangle LadderRow(Form f, double price)
        {
            var rows = TestHost.Get<List<(Rectangle R, long Tk)>>(f, "ladderHitAreas");
            var r = rows.Find(x => x.Tk == (long)Math.Round(price / Tick)).R;
            r.Offset(0, (int)TestHost.Call(f, "TitleBarOffset"));
            return r;
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void Window_OpensOnTheChartTickPaintsTheBookAndEndsAfterClear(bool hiddenByChartSurface)
        {
            var h = DomHost();
            Book(h, 5999.75, 6000.00, 10, 15, 20, 5);
            h.Trade(6000.00, 3, true);
            var f = OpenWindow(h);
            var t = TestHost.Get<Thread>(h.Indicator, "_domWinThread");
            Assert.True(Shown(h, () => !LadderRow(f, 6003.00).IsEmpty));
            using (var bmp = Frame(f))
            {
                // The best bid row is tinted; a row far from the book is plain background.
                Rectangle bid = LadderRow(f, 5999.75), empty = LadderRow(f, 6003.00);
                Assert.NotEqual(bmp.GetPixel(empty.X + 1, empty.Y + 1), bmp.GetPixel(bid.X + 1, bid.Y + 1));
            }
            // OnClear parks a shown window, which closes itself when nobody adopts it; a window the
            // chart surface has hidden is closed at once.
            if (hiddenByChartSurface)
            {
                h.Indicator.DomSurface = 1;
                h.Indicator.Update(UpdateReason.NewTick);
                Assert.NotNull(Wait(() => f.Visible ? null : f));
            }
            h.Dispose();
            Assert.True(t.Join(10000));
        }

        [Fact]
        public void Window_ParkedOnClearIsAdoptedByTheNextInstanceOnTheChart()
        {
            var h = DomHost();
            var f = OpenWindow(h);
            var t = TestHost.Get<Thread>(h.Indicator, "_domWinThread");
            h.Indicator.Dispose();
            var next = new Indicator18 { DomLadderEnabled = true };
            next.Start(h.Symbol, h.History, h.Chart);
            Assert.Same(f, OpenWindow(next));
            // Adopted, it paints the new instance and outlives the parked window's close deadline.
            Assert.NotNull(Wait(() => TestHost.Get<Indicator18>(f, "owner") == next ? f : null));
            Thread.Sleep(4000);
            Assert.False(f.IsDisposed);
            next.Dispose();
            h.Dispose();
            Assert.True(t.Join(10000));
        }

        [Fact]
        public void Window_ShowsThePlatformsPositionAndTheQueueAheadOfOwnOrders()
        {
            using var h = DomHost();
            var ind = h.Indicator;
            Book(h, 5999.75, 6000.00, 10, 15, 20, 5);
            ind.DomWindowNetPosition = ind.DomPosAvgLine = ind.DomPosSlTpLines = ind.DomMyOrdersQueueEst = true;
            Order Own(string id, Symbol sym, Side side, double px, double qty) => new Order { Id = id, Symbol = sym, Side = side, Status = OrderStatus.Opened,
                OrderType = new OrderType { Behavior = OrderTypeBehavior.Limit }, Price = px, RemainingQuantity = qty };

            var (orders, positions) = (Core.Instance.Orders, Core.Instance.Positions);
            try
            {
                Core.Instance.Positions = new[]
                {
                    new Position { Symbol = h.Symbol, Side = Side.Buy, Quantity = 2, OpenPrice = 6000.00, StopLoss = new Order { Price = 5998.00 }, TakeProfit = new Order { Price = 6003.00 } },
                    new Position { Symbol = h.Symbol, Side = Side.Buy, Quantity = 1, OpenPrice = 6000.75 },
                    new Position { Symbol = new Symbol("NQ", 0.25), Side = Side.Sell, Quantity = 5, OpenPrice = 21000 },
                };
                // Own resting bid of 3 inside the 20 at 5999.50; another symbol's order is not shown.
                Core.Instance.Orders = new[] { Own("o1", h.Symbol, Side.Buy, 5999.50, 3), Own("o2", new Symbol("NQ", 0.25), Side.Sell, 6000.25, 1) };
                var f = OpenWindow(h);
                var mine = TestHost.Get<List<Indicator18.LevelState>>(ind, "_domMyList");
                Assert.True(Shown(h, () => TestHost.Get<List<double>>(f, "targetPrices").Count > 0 && mine.Count > 0));
                Assert.Equal((3.0, 6000.25), (TestHost.Get<double>(f, "netPosition"), TestHost.Get<double>(f, "averagePrice")));
                Assert.Equal(new[] { 5998.00 }, TestHost.Get<List<double>>(f, "stopPrices"));
                Assert.Equal(new[] { 6003.00 }, TestHost.Get<List<double>>(f, "targetPrices"));
                var mo = Assert.Single(mine);
                Assert.Equal(((long)Math.Round(5999.50 / Tick), 3.0, 17.0), (mo.tk, mo.rem, mo.placedAheadShown));
            }
            finally { (Core.Instance.Orders, Core.Instance.Positions) = (orders, positions); }
        }

        [Fact]
        public void Window_MarkKeyTogglesAChartLineAndHoverDrivesTheChartCrosshair()
        {
            using var h = DomHost();
            h.PassLicenceGate();
            Book(h, 5999.75, 6000.00, 10, 15, 20, 5);
            h.Indicator.DomChartCrosshairLink = true;
            // Past the wall the painters hook the chart's mouse; the first chart mouse move, on the
            // chart's UI thread, captures its context for the marks.
            SynchronizationContext.SetSynchronizationContext(new SynchronizationContext());
            h.Paint().Dispose();
            h.Chart.RaiseMouseMove(10, 10, NativeMouseButtons.None);
            var f = OpenWindow(h);
            Assert.True(Shown(h, () => !LadderRow(f, 6000.25).IsEmpty));
            var row = LadderRow(f, 6000.25);
            void Key(Keys k) => f.Invoke(new Action(() => TestHost.Call(f, "OnKeyDown", new KeyEventArgs(k))));
            f.Invoke(new Action(() => TestHost.Call(f, "OnMouseMove", new MouseEventArgs(MouseButtons.None, 0, row.X + row.Width / 2, row.Y + row.Height / 2, 0))));
            Key(Keys.M);
            var line = Wait(() => h.Chart.Drawings.GetAll(h.Symbol).Find(d => d.Type == DrawingType.HorizontalLine));
            Assert.NotNull(line);
            Assert.Equal(6000.25, line.GetPoint(0).Price);

            // The next chart tick reads the chart's lines back as DOM marks; M on a marked row
            // removes the line.
            // (The read is throttled to one each ~300 ms, so ticks follow until it has run.)
            var marks = Wait(() => { h.Indicator.Update(UpdateReason.NewTick); var m = TestHost.Get<object>(h.Indicator, "_domMarkPub"); return m != null && TestHost.Get<long[]>(m, "Ticks").Length > 0 ? m : null; });
            Assert.Equal(new[] { (long)Math.Round(6000.25 / Tick) }, TestHost.Get<long[]>(marks, "Ticks"));
            Key(Keys.M);
            Assert.NotNull(Wait(() => h.Chart.Drawings.GetAll(h.Symbol).Count == 0 ? "" : null));

            // The hovered ladder row is drawn as a line across the chart at its price.
            using var bmp = h.Paint();
            int y = (int)Math.Round(h.Chart.MainWindow.CoordinatesConverter.GetChartY(6000.25));
            Assert.NotEqual(bmp.GetPixel(300, y - 20), bmp.GetPixel(300, y));
            // And back: the chart's mouse price becomes the DOM window's crosshair row.
            h.Chart.RaiseMouseMove(300, y, NativeMouseButtons.None);
            Assert.True(h.Indicator.XhGet(out long tk, out int src));
            Assert.Equal(((long)Math.Round(6000.25 / Tick), 1), (tk, src));
        }
    }
}
