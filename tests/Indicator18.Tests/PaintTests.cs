using System;
using System.Collections;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Threading;
using TradingPlatform.BusinessLayer;
using Xunit;
using Xunit.Abstractions;

namespace Indicator18.Tests
{
    public class PaintTests
    {
        private readonly ITestOutputHelper o;
        public PaintTests(ITestOutputHelper o) { this.o = o; }
        private const BindingFlags All = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        private static object F(object x, string n) => x.GetType().GetField(n, All)?.GetValue(x) ?? x.GetType().GetProperty(n, All).GetValue(x);
        private static void Set(object x, string n, object v) => x.GetType().GetField(n, All).SetValue(x, v);

        // The live tape is stamped with the wall clock (CaptureLastPrint), so the trades go into the
        // bar of the current minute; one more print opens the next chart bar and closes that one.
        // Levels: (price, buy volume, sell volume); the closing print is a buy of 1 at the last level.
        private static (TestHost Host, DateTime BarA) FootprintHost(params (double P, double Buy, double Sell)[] levels)
        {
            // The tick engine keeps a disk cache per symbol that it loads when it starts.
            var cache = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), Resources.TextResources.DataFolderName(), "BigTradesCache");
            if (System.IO.Directory.Exists(cache)) foreach (var f in System.IO.Directory.GetFiles(cache, "ES*")) System.IO.File.Delete(f);
            var host = new TestHost();
            host.Indicator.Settings = new[] { new SettingItem("Footprint tick engine (level source)", true) };
            host.Indicator.Update(UpdateReason.HistoricalBar);
            if (DateTime.UtcNow.Second >= 58) Thread.Sleep(2500);
            var now = DateTime.UtcNow;
            var barA = new DateTime(now.Ticks - now.Ticks % TimeSpan.TicksPerMinute, DateTimeKind.Utc);
            host.Next = barA;
            for (int i = 0; i < levels.Length; i++)
            {
                if (levels[i].Buy > 0) host.Trade(levels[i].P, levels[i].Buy - (i == levels.Length - 1 ? 1 : 0), true);
                if (levels[i].Sell > 0) host.Trade(levels[i].P, levels[i].Sell, false);
            }
            host.Next = barA.AddMinutes(1);
            host.Trade(levels[levels.Length - 1].P, 1, true);
            host.Chart.BarsWidth = 60;
            host.Chart.MainWindow.FitPrices();
            return (host, barA);
        }

        private static Bitmap Draw(TestHost host, string painter, params object[] more)
        {
            var bmp = new Bitmap(900, 500);
            using (var g = Graphics.FromImage(bmp))
                TestHost.Call(host.Indicator, painter, new object[] { g, host.Chart.MainWindow }.Concat(more).ToArray());
            return bmp;
        }

        [Fact]
        public void Probe()
        {
            var (host, barA) = FootprintHost((6002.00, 6, 4), (6001.75, 30, 2), (6001.50, 30, 3), (6001.25, 25, 2), (6001.00, 5, 5), (6000.75, 0, 8), (6000.50, 4, 0));
            using var _ = host;
            var ind = host.Indicator;
            foreach (var n in new[] { "FootprintStackedZoneExtendEnabled", "FootprintUnfinishedAuctionShow", "FootprintPocExtendEnabled", "ZeroPrintEnabled", "BarPocEnabled" }) Set(ind, n, true);
            using var fp = Draw(host, "DrawFootprintClusterIfEnabled");
            fp.Save("/tmp/pt/fp.png");
            using (var crop = fp.Clone(new Rectangle(760, 290, 140, 210), fp.PixelFormat)) using (var big = new Bitmap(crop, 560, 840)) big.Save("/tmp/pt/fpz.png");
            var cache = (IDictionary)F(ind, "_fpBarCache");
            foreach (DictionaryEntry e in cache) { var s = e.Value; if (((IList)F(s, "Levels")).Count > 0) o.WriteLine(new DateTime((long)e.Key) + " " + F(s,"Origin") + " " + ((IList)F(s,"Levels")).Count + " " + F(s,"Volume") + " poc " + F(s,"PocPrice")); }
            o.WriteLine("poc " + ((IDictionary)F(ind, "_fpPocLife")).Count + " ua " + ((IDictionary)F(ind, "_fpUaLife")).Count + " zp " + ((IDictionary)F(ind, "_fpZpLife")).Count);
            foreach (var p in new[] { "DrawStackedImbalanceZonesIfEnabled", "DrawUnfinishedAuctionIfEnabled", "DrawNakedPocIfEnabled", "DrawZeroPrintsIfEnabled", "DrawBarPoc" })
            { using var b = Draw(host, p); b.Save("/tmp/pt/" + p + ".png"); }
            var conv = host.Chart.MainWindow;
            o.WriteLine("xA " + conv.GetChartX(barA) + " y6001.5 " + conv.GetChartY(6001.5) + " y6002 " + conv.GetChartY(6002));
            foreach (DictionaryEntry e in (IDictionary)F(ind, "_fpPocLife")) { var v = e.Value; o.WriteLine("pocl " + new DateTime((long)e.Key) + " " + F(v,"Item1") + " end " + F(F(v,"Item2"), "EndTicks")); }
            foreach (DictionaryEntry e in cache) { var s = e.Value; foreach (var l in (IList)F(s, "Levels")) o.WriteLine(F(l,"Price")+" "+F(l,"BuyVolume")+"/"+F(l,"SellVolume")+" ask "+F(l,"IsAskImbalance")+" bid "+F(l,"IsBidImbalance")+" poc "+F(l,"IsPoc")); }
            Assert.True(false);
        }
    }
}
