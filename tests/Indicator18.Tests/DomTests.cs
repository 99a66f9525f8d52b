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
    // The DOM is behind rule L17 (Custom tier) and the build is Pro, so DomEnsure leaves it off:
    // each test gives the instance the book DomEnsure would have made and sets _domActive itself.
    public class DomTests
    {
        const double Tick = 0.25;

        // DomEnsure's book for the default window (200 ticks) and pull window (10 s).
        static void Dom(Indicator18 ind)
        {
            TestHost.Set(ind, "_domBook", new Indicator18.DomBook(200, 10) { tickSize = Tick });
            TestHost.Set(ind, "_domSym", ind.Symbol.Name);
            On(ind);
        }

        static TestHost DomHost() { var h = new TestHost(); Dom(h.Indicator); return h; }

        // OnUpdate's DomEnsure turns the DOM off again after every pushed trade.
        static void On(Indicator18 ind)
        {
            TestHost.Set(ind, "_domActive", true);
            TestHost.Set(ind, "_domRenderActive", true);
        }

        static void Book(TestHost h, double bid, double ask, params double[] sizes)
        {
            for (int i = 0; i < sizes.Length / 2; i++)
            {
                h.Symbol.PushLevel2(new Level2Quote(QuotePriceType.Bid, bid - i * Tick, sizes[2 * i]));
                h.Symbol.PushLevel2(new Level2Quote(QuotePriceType.Ask, ask + i * Tick, sizes[2 * i + 1]));
            }
        }

        static void Trade(TestHost h, double price, double size, bool buy) { On(h.Indicator); h.Trade(price, size, buy); On(h.Indicator); }

        static T Wait<T>(Func<T> get) where T : class
        {
            for (int i = 0; i < 200; i++) { var v = get(); if (v != null) return v; Thread.Sleep(50); }
            return null;
        }

        static int Row(Indicator18.DomSnapshot s, double price) => (int)(Math.Round(price / Tick) - s.wLo);

        [Fact]
        public void Engine_BuildsTheBookAndPrintsFromTheFeed()
        {
            using var h = DomHost();
            Book(h, 5999.75, 6000.00, 10, 15, 20, 5, 30, 8);
            Trade(h, 6000.00, 3, true);
            Trade(h, 6000.00, 4, true);
            Trade(h, 5999.75, 2, false);
            var s = h.Indicator.DomPublishIfDirty();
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
            var s = ind.DomPublishIfDirty();
            int b = Row(s, 5999.75), a = Row(s, 6000.00);
            Assert.Equal((2, 1), (s.cumCovCntBid[b], s.cumCovCntAsk[a]));
            ind.DomMboPoll(s.wLo, s.levelCount, Tick, false, s);
            var k = ind.DomMboPublished;
            Assert.Equal(new[] { 4.0, 6.0 }, k.bSize.Skip(k.bsIdx[b]).Take(k.bsCnt[b]));
            Assert.Equal(new[] { 15.0 }, k.aSize.Skip(k.asIdx[a]).Take(k.asCnt[a]));
            Assert.Equal((3, 2), (k.OrderCount, k.LevelCount));

            // A closed order leaves both the level count and the queue.
            Order(h, "101", QuotePriceType.Bid, 5999.75, 0);
            Thread.Sleep(300);
            s = ind.DomPublishIfDirty();
            Assert.Equal(1, s.cumCovCntBid[b]);
            ind.DomMboPoll(s.wLo, s.levelCount, Tick, false, s);
            k = ind.DomMboPublished;
            Assert.Equal(new[] { 6.0 }, k.bSize.Skip(k.bsIdx[b]).Take(k.bsCnt[b]));
        }

        [Fact]
        public void SessionVolume_LoadsAFinishedSessionFromHistoryAndKeepsItOnDisk()
        {
            using var h = DomHost();
            var ind = h.Indicator;
            // A custom session that closed an hour ago, with the prints in it.
            DateTime now = DateTime.UtcNow;
            ind.DomSessionScope = 2;
            ind.DomSessionOpen = now.AddHours(-3).ToString("HH:mm");
            ind.DomSessionClose = now.AddHours(-1).ToString("HH:mm");
            ind.DomColVolume = true;
            string path = (string)TestHost.Call(ind, "DomSvaDiskPath", TestHost.Call(ind, "DomSvaDiskKey", "ES", Tick));
            System.IO.File.Delete(path);
            h.Next = now.AddHours(-2);
            Book(h, 5999.75, 6000.00, 10, 15);
            Trade(h, 6000.00, 3, true);
            Trade(h, 6000.00, 4, false);
            Trade(h, 5999.75, 2, false);
            var s = ind.DomPublishIfDirty();
            // The first calls start the loader thread (GetHistory MIN1 + volume analysis).
            var vol = Wait(() => TestHost.Call(ind, "DlSessionVolume", Tick, s));
            Assert.NotNull(vol);
            var rows = new Indicator18.DomLadderRows();
            TestHost.Call(ind, "DomBuildRows", s, s.wLo, 1, s.levelCount, vol, false, 1.0, rows);
            Assert.Equal(7, rows.attrVolume[Row(s, 6000.00)]);
            Assert.Equal(2, rows.attrVolume[Row(s, 5999.75)]);
            Assert.Equal(0, rows.attrVolume[Row(s, 6000.25)]);

            // The finished session is written to the disk cache and read back from the file.
            try
            {
                Assert.NotNull(Wait(() => System.IO.File.Exists(path) ? path : null));
                TestHost.Get<System.Collections.IDictionary>(ind, "s_svaDisk").Clear();
                Assert.True(ind.DomSessionWindowUtc(DateTime.UtcNow, 0, out var o, out var c, out _));
                var d = Wait(() => TestHost.Call(ind, "DomSvaDiskGet", "ES", Tick, o.Ticks, c.Ticks));
                Assert.Equal(9, TestHost.Get<double>(d, "Volume"));
                var b = TestHost.Get<Dictionary<long, double[]>>(d, "Buckets");
                Assert.Equal(7, b[(long)Math.Round(6000.00 / Tick)].Sum());
            }
            finally { System.IO.File.Delete(path); }
        }

        // Publishes (which advances the flow clock and settles its restore) until the copy the
        // window's flow panel takes (DomFlowSync) holds trades.
        static Indicator18.BufferSet Flow(TestHost h)
        {
            var m = new Indicator18.BufferSet();
            return Wait(() => { h.Indicator.DomPublishIfDirty(); h.Indicator.DomFlowSync(m); return m.tradeTotal > 0 ? m : null; });
        }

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
                h.Indicator.DomPublishIfDirty();
                Trade(h, 6000.00, 3, true);
                Trade(h, 6000.00, 4, false);
                Trade(h, 5999.75, 2, false);
                var m = Flow(h);
                // One dot per price and interval: 6000.00 with 3 bought and 4 sold, 5999.75 with 2 sold.
                Assert.Equal(2, m.tradeTotal);
                Assert.Equal(new[] { (long)Math.Round(6000.00 / Tick), (long)Math.Round(5999.75 / Tick) }, m.tradePriceTicks.Take(2));
                Assert.Equal(new[] { 3f, 0f }, m.tradeBuySizes.Take(2));
                Assert.Equal(new[] { 4f, 2f }, m.tradeSellSizes.Take(2));
                // Closed intervals carry the averaged resting depth: 10 bid, 15 ask somewhere.
                Assert.NotNull(Wait(() => { h.Indicator.DomPublishIfDirty(); h.Indicator.DomFlowSync(m); return m.buyCells.Contains(10f) && m.sellCells.Contains(15f) ? m : null; }));

                // OnClear saves the flow; a new instance on the symbol restores it from the file.
                h.Dispose();
                Assert.True(System.IO.File.Exists(path));
                using var h2 = DomHost();
                h2.Indicator.DomWindowFlowPanel = true;
                Book(h2, 5999.75, 6000.00, 10, 15);
                var r = Flow(h2);
                Assert.Equal(2, r.tradeTotal);
                Assert.Equal(new[] { 4f, 2f }, r.tradeSellSizes.Take(2));
            }
            finally { System.IO.File.Delete(path); }
        }

        [Fact]
        public void Recording_WritesDomRowsThatANewChartReplaysIntoItsEmptyBars()
        {
            const int bar = 10;
            string path = System.IO.Path.Combine((string)typeof(Indicator18).GetProperty("DomRecordingFolder", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null),
                Resources.TextResources.nZ() + "ES" + Resources.TextResources.jI());
            System.IO.File.Delete(path);
            try
            {
                using (var h = new TestHost())
                {
                    var t = TestHost.Get<Trading.StrategyContext>(h.Indicator, "signalEngine").hlf[bar].gol;
                    h.Indicator.RecordDomSnapshot(new App.Planning.IndicatorState { gol = t, gok = bar, gpf = 12, gpg = 5, gph = 4, P = 6000.25, p = 150, gpi = 3, gpj = 2, gpk = true, Q = 5999.75, q = 6000, R = 6000.25, r = 0.5 });
                    // A row without DOM content is not recorded.
                    h.Indicator.RecordDomSnapshot(new App.Planning.IndicatorState { gol = t.AddMinutes(5), gok = bar + 5 });
                }
                Assert.Equal(2, System.IO.File.ReadAllLines(path).Length);

                // The next chart's closed-bar pass fills the DOM-less bar of that minute (and its
                // neighbours within a minute) from the recording.
                using var h2 = new TestHost();
                var states = TestHost.Get<Trading.StrategyContext>(h2.Indicator, "signalEngine").hlf;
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
            Book(h, 5999.75, 6000.00, 10, 15, 20, 5);
            Trade(h, 6000.00, 3, true);
            Trade(h, 5999.75, 2, false);
            h.Indicator.DomSurface = 1;
            h.Indicator.DomTapePanel = true;
            h.Chart.MainWindow.FitPrices();
            var w = h.Chart.MainWindow;
            using var bmp = new Bitmap(900, 500);
            using (var g = Graphics.FromImage(bmp))
            {
                TestHost.Call(h.Indicator, "DrawDomLadderBaseIfEnabled", g, w);
                TestHost.Call(h.Indicator, "DrawDomTapeIfEnabled", g, w);
            }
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

            var pop = TestHost.Get<Rectangle>(h.Indicator, "_dlPopRect");
            Assert.True(h.Indicator.DqHandleClick(new ChartMouseNativeEventArgs(w, pop.X + 5, pop.Y + 5, NativeMouseButtons.Left, 0)));
            Assert.Equal(0, h.Indicator.DomSurface);
        }

        [Fact]
        public void Walls_MarkAnOutsizedLevelOfThePlatformBook()
        {
            using var h = new TestHost();
            h.Indicator.BidAskWallsEnabled = true;
            h.Indicator.WallMinAgeSec = 0;
            // Mean of the ten levels 29, so the floor is 43.5; on the ask side 3 x its mean of 48
            // is the bar, which only the 200 lot at 6001.00 clears.
            Book(h, 5999.75, 6000.00, 10, 10, 10, 10, 10, 10, 10, 10, 10, 200);
            h.Chart.MainWindow.FitPrices();
            using var bmp = new Bitmap(900, 500);
            using (var g = Graphics.FromImage(bmp)) TestHost.Call(h.Indicator, "DrawBidAskWallsIfEnabled", g, h.Chart.MainWindow);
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

        // DomWinChartTick (OnUpdate's DOM-window step) and the form its STA thread brings up.
        static Form OpenWindow(TestHost h) => OpenWindow(h.Indicator);
        static Form OpenWindow(Indicator18 ind)
        {
            Assert.True(ind.DomWinChartTick());
            var f = Wait(() => TestHost.Get<Form>(ind, "_domWinForm") is var x && x != null && x.IsHandleCreated ? x : null);
            Assert.NotNull(f);
            return f;
        }

        // One frame through the form's PaintDom (title strip, then DomWinPaint) into a bitmap, on
        // the window's thread; then the ladder row of a price as the mouse handlers see it.
        static Bitmap Frame(Form f)
        {
            var bmp = new Bitmap(f.ClientSize.Width, f.ClientSize.Height);
            f.Invoke(new Action(() => { using var g = Graphics.FromImage(bmp); TestHost.Call(f, "PaintDom", g); }));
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
            Trade(h, 6000.00, 3, true);
            var f = OpenWindow(h);
            var t = TestHost.Get<Thread>(h.Indicator, "_domWinThread");
            using (var bmp = Frame(f))
            {
                // The best bid row is tinted; a row far from the book is plain background.
                Rectangle bid = LadderRow(f, 5999.75), empty = LadderRow(f, 6003.00);
                Assert.False(bid.IsEmpty || empty.IsEmpty);
                Assert.NotEqual(bmp.GetPixel(empty.X + 1, empty.Y + 1), bmp.GetPixel(bid.X + 1, bid.Y + 1));
            }
            // OnClear parks a shown window, which closes itself when nobody adopts it; a window the
            // chart surface has hidden is closed at once.
            if (hiddenByChartSurface)
            {
                h.Indicator.DomSurface = 1;
                Assert.False(h.Indicator.DomWinChartTick());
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
            var next = new Indicator18();
            next.Start(h.Symbol, h.History, h.Chart);
            Dom(next);
            Assert.Same(f, OpenWindow(next));
            // Adopted, it paints the new instance and outlives the parked window's close deadline.
            Assert.NotNull(Wait(() => TestHost.Get<Indicator18>(f, "owner") == next ? f : null));
            Thread.Sleep(4000);
            Assert.False(f.IsDisposed);
            next.Dispose();
            h.Licence.Dispose();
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
                Frame(f).Dispose();
                Assert.Equal((3.0, 6000.25), (TestHost.Get<double>(f, "netPosition"), TestHost.Get<double>(f, "averagePrice")));
                Assert.Equal(new[] { 5998.00 }, TestHost.Get<List<double>>(f, "stopPrices"));
                Assert.Equal(new[] { 6003.00 }, TestHost.Get<List<double>>(f, "targetPrices"));
                var mine = Assert.Single(ind.DomPollMyOrders(ind.DomPublishIfDirty()));
                Assert.Equal(((long)Math.Round(5999.50 / Tick), 3.0, 17.0), (mine.tk, mine.rem, mine.placedAheadShown));
            }
            finally { (Core.Instance.Orders, Core.Instance.Positions) = (orders, positions); }
        }

        [Fact]
        public void Window_MarkKeyTogglesAChartLineAndHoverDrivesTheChartCrosshair()
        {
            using var h = DomHost();
            Book(h, 5999.75, 6000.00, 10, 15, 20, 5);
            h.Indicator.DomChartCrosshairLink = true;
            // The chart's UI thread: the first chart mouse move captures its context for the marks.
            SynchronizationContext.SetSynchronizationContext(new SynchronizationContext());
            h.Indicator.DqHoverUpdate(new ChartMouseNativeEventArgs(h.Chart.MainWindow, 10, 10, NativeMouseButtons.None, 0));
            var f = OpenWindow(h);
            Frame(f).Dispose();
            var row = LadderRow(f, 6000.25);
            void Key(Keys k) => f.Invoke(new Action(() => TestHost.Call(f, "OnKeyDown", new KeyEventArgs(k))));
            f.Invoke(new Action(() => TestHost.Call(f, "OnMouseMove", new MouseEventArgs(MouseButtons.None, 0, row.X + row.Width / 2, row.Y + row.Height / 2, 0))));
            Key(Keys.M);
            var line = Wait(() => h.Chart.Drawings.GetAll(h.Symbol).Find(d => d.Type == DrawingType.HorizontalLine));
            Assert.NotNull(line);
            Assert.Equal(6000.25, line.GetPoint(0).Price);

            // The chart's lines come back as DOM marks; M on a marked row removes the line.
            h.Indicator.DomMarksTick();
            var marks = TestHost.Get<object>(h.Indicator, "_domMarkPub");
            Assert.Equal(new[] { (long)Math.Round(6000.25 / Tick) }, TestHost.Get<long[]>(marks, "Ticks"));
            Key(Keys.M);
            Assert.NotNull(Wait(() => h.Chart.Drawings.GetAll(h.Symbol).Count == 0 ? "" : null));

            // The hovered ladder row is drawn as a line across the chart at its price.
            h.Chart.MainWindow.FitPrices();
            using var bmp = new Bitmap(900, 500);
            using (var g = Graphics.FromImage(bmp)) h.Indicator.XhDrawOnChart(g, h.Chart.MainWindow);
            int y = (int)Math.Round(h.Chart.MainWindow.CoordinatesConverter.GetChartY(6000.25));
            Assert.NotEqual(0, bmp.GetPixel(300, y).A);
            Assert.Equal(0, bmp.GetPixel(300, y - 20).A);
            // And back: the chart's mouse price becomes the DOM window's crosshair row.
            h.Indicator.DqHoverUpdate(new ChartMouseNativeEventArgs(h.Chart.MainWindow, 300, y, NativeMouseButtons.None, 0));
            Assert.True(h.Indicator.XhGet(out long tk, out int src));
            Assert.Equal(((long)Math.Round(6000.25 / Tick), 1), (tk, src));
        }
    }
}
