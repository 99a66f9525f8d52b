using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using TradingPlatform.BusinessLayer;
using Xunit;

namespace Indicator18.Tests
{
    public class BigTradeDomLogTests
    {
        private static bool Wait(Func<bool> done) { for (int i = 0; i < 200 && !done(); i++) Thread.Sleep(50); return done(); }

        private static readonly string CacheDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), Resources.TextResources.DataFolderName(), "BigTradesCache");
        private static void ClearCache() { if (Directory.Exists(CacheDir)) foreach (var f in Directory.GetFiles(CacheDir, "ES*").Concat(Directory.GetFiles(CacheDir, "EUR*"))) File.Delete(f); }

        // A buy disc in the marker colour around the point.
        private static bool Disc(Bitmap b, int x, int y)
        {
            for (int dx = -3; dx <= 3; dx++) for (int dy = -3; dy <= 3; dy++)
                if (b.GetPixel(x + dx, y + dy) is var c && c.R > 200 && c.B > 200 && c.G < 80) return true;
            return false;
        }

        // Licensed, with the buy colour in magenta; trades from start on.
        private static TestHost MarkerHost(DateTime start, string symbol)
        {
            var h = new TestHost(symbol: symbol);
            h.PassLicenceGate();
            h.Indicator.BigTradeBuyColor = Color.Magenta;
            h.Next = start;
            return h;
        }

        private static bool MarkerPainted(TestHost h)
        {
            using var bmp = h.Paint();
            return Disc(bmp, (int)h.Chart.MainWindow.GetChartX(DateTime.UtcNow), (int)h.Chart.MainWindow.GetChartY(6001.00));
        }

        // A symbol name with a path separator, as currency pairs have, is cached under a file name.
        [Theory, InlineData("ES"), InlineData("EUR/USD")]
        public void BigTradeMarkers_PaintTheEventAtItsTimeAndPrice_AndAReaddedIndicatorReadsThemFromTheCache(string symbol)
        {
            ClearCache();
            // Events carry the wall clock, so the trades fall in the current minute's bar.
            var now = DateTime.UtcNow;
            var start = new DateTime(now.Ticks - now.Ticks % TimeSpan.TicksPerMinute, DateTimeKind.Utc);
            try
            {
                using (var h = MarkerHost(start, symbol))
                {
                    // Two prints of 80 in one 0.8 s window (the windows lie on its multiples) are a
                    // cluster of 160, past the marker threshold of 100; once the window has gone
                    // stale a chart update closes it, and it is cached.
                    Wait(() => DateTime.UtcNow.Ticks % 8000000 < 2000000);
                    h.Trade(6001.00, 80, true);
                    h.Trade(6001.00, 80, true);
                    Thread.Sleep(1400);
                    h.Indicator.Update(UpdateReason.NewTick);
                    Assert.True(MarkerPainted(h));
                    h.Indicator.PowerTradeShowMarkers = false;
                    Assert.False(MarkerPainted(h));
                }
                // Removing the indicator emptied the events; the next one on the chart reloads the day's cache.
                using var h2 = MarkerHost(start, symbol);
                h2.Trade(6001.00, 1, true);
                Assert.True(MarkerPainted(h2));
            }
            finally { ClearCache(); }
        }

        [Fact]
        public void MicroLog_AppendsTheFeedsLinesToItsFile()
        {
            string path = TestHost.Get<string>(typeof(Indicator18), "MicroLogPath");
            File.Delete(path);
            try
            {
                using (var h = new TestHost())
                    for (int i = 0; i < 3; i++) h.Trade(6000.00, 1, true);
                Assert.Contains(File.ReadAllLines(path), l => l.StartsWith("HEARTBEAT"));
            }
            finally { File.Delete(path); }
        }

        [Fact]
        public void DomWindow_TKeyAndTheSettingPutTheWindowOnTopAndBack()
        {
            using var h = new TestHost();
            h.AllowModules(Trading.ComponentRegistry.ComponentRule.Level17);
            h.Indicator.Settings = new[] { new SettingItem("DOM ladder", true) };
            h.Trade(6000.00, 1, true);   // the chart update turns the DOM on and brings up its window
            Form f = null;
            Assert.True(Wait(() => (f = TestHost.Get<Form>(h.Indicator, "_domWinForm")) != null && f.IsHandleCreated));
            Assert.False(f.TopMost);
            f.Invoke(new Action(() => TestHost.Call(f, "OnKeyDown", new KeyEventArgs(Keys.T))));
            Assert.True(h.Indicator.DomWindowAlwaysOnTop);
            Assert.True(Wait(() => f.TopMost));
            h.Indicator.Settings = new[] { new SettingItem("DOM window always on top", false) };
            Assert.True(Wait(() => !f.TopMost));
        }

        [Fact]
        public void Recording_WritesTheRowOfABarClosedWithTheLiveBook()
        {
            string path = Path.Combine((string)typeof(Indicator18).GetProperty("DomRecordingFolder", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null),
                Resources.TextResources.nZ() + "ES" + Resources.TextResources.jI());
            File.Delete(path);
            // The book is stamped with the wall clock and a closed bar reads the book of its last
            // 10 s: the bar closes on the next minute boundary, with the book fed in those seconds.
            var now = DateTime.UtcNow;
            var close = new DateTime(now.Ticks - now.Ticks % TimeSpan.TicksPerMinute, DateTimeKind.Utc).AddMinutes(1);
            if (close - now < TimeSpan.FromSeconds(5)) close = close.AddMinutes(1);
            while (DateTime.UtcNow < close.AddSeconds(-9)) Thread.Sleep(50);
            try
            {
                using (var h = new TestHost())
                {
                    // One trade a second across two minute boundaries, the book updated before each.
                    h.Next = close.AddSeconds(-121);
                    for (int i = 0; i <= 120; i++)
                    {
                        h.Symbol.PushLevel2(new Level2Quote(QuotePriceType.Bid, 5999.75, 10 + i % 7));
                        h.Symbol.PushLevel2(new Level2Quote(QuotePriceType.Ask, 6000.00, 12 + i % 5));
                        h.Trade(i % 2 == 0 ? 6000.00 : 5999.75, 1 + i % 3, i % 2 == 0);
                    }
                }
                // The header and the row of the bar that closed on the boundary.
                var rows = File.ReadAllLines(path);
                Assert.Equal(2, rows.Length);
                Assert.StartsWith(close.AddMinutes(-1).ToString(Resources.TextResources.nY(), System.Globalization.CultureInfo.InvariantCulture), rows[1]);
            }
            finally { File.Delete(path); }
        }
    }
}
