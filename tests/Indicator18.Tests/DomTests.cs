using System;
using System.Drawing;
using System.Reflection;
using TradingPlatform.BusinessLayer;
using Xunit;

namespace Indicator18.Tests
{
    // The DOM is behind rule L17 (Custom tier) and the build is Pro, so DomEnsure leaves it off:
    // each test gives the instance the book DomEnsure would have made and sets _domActive itself.
    public class DomTests
    {
        const double Tick = 0.25;

        static void Set(object o, string f, object v) =>
            o.GetType().GetField(f, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).SetValue(o, v);

        // DomEnsure's book for the default window (200 ticks) and pull window (10 s).
        static TestHost DomHost()
        {
            var h = new TestHost();
            Set(h.Indicator, "_domBook", new Indicator18.DomBook(200, 10) { tickSize = Tick });
            Set(h.Indicator, "_domSym", h.Symbol.Name);
            On(h);
            return h;
        }

        // OnUpdate's DomEnsure turns the DOM off again after every pushed trade.
        static void On(TestHost h)
        {
            Set(h.Indicator, "_domActive", true);
            Set(h.Indicator, "_domRenderActive", true);
        }

        static void Book(TestHost h, double bid, double ask, params double[] sizes)
        {
            for (int i = 0; i < sizes.Length / 2; i++)
            {
                h.Symbol.PushLevel2(new Level2Quote(QuotePriceType.Bid, bid - i * Tick, sizes[2 * i]));
                h.Symbol.PushLevel2(new Level2Quote(QuotePriceType.Ask, ask + i * Tick, sizes[2 * i + 1]));
            }
        }

        static void Trade(TestHost h, double price, double size, bool buy) { On(h); h.Trade(price, size, buy); }

        static T Wait<T>(Func<T> get) where T : class
        {
            for (int i = 0; i < 200; i++) { var v = get(); if (v != null) return v; System.Threading.Thread.Sleep(50); }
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
    
        [Fact]
        public void Window_OpensOnTheChartTickPaintsTheBookAndEndsAfterClear()
        {
            var h = DomHost();
            Book(h, 5999.75, 6000.00, 10, 15, 20, 5);
            Trade(h, 6000.00, 3, true);
            Assert.True(h.Indicator.DomWinChartTick());
            var f = Wait(() => TestHost.Get<System.Windows.Forms.Form>(h.Indicator, "_domWinForm") is var x && x != null && x.IsHandleCreated ? x : null);
            Assert.NotNull(f);
            var t = TestHost.Get<System.Threading.Thread>(h.Indicator, "_domWinThread");
            using var bmp = new Bitmap(400, 600);
            f.Invoke(new Action(() => { using var g = Graphics.FromImage(bmp); TestHost.Call(h.Indicator, "DomWinPaint", g, new Rectangle(0, 0, 400, 600), f); }));
            var rows = TestHost.Get<System.Collections.Generic.List<(Rectangle R, long Tk)>>(f, "ladderHitAreas");
            Assert.Contains(rows, r => r.Tk == (long)Math.Round(5999.75 / Tick));
            h.Dispose();
            Assert.True(t.Join(10000));
        }
    }
}
