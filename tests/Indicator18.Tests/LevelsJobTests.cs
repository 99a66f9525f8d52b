using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using App.Planning;
using Xunit;
using Rule = Trading.ComponentRegistry.ComponentRule;

namespace Indicator18.Tests
{
    // VWAP, the composite profile map, LVN ranking and the calibration box, from the start on
    // bars that close live.
    public class LevelsJobTests
    {
        // Opens the next minute's bar with trades at these prices (6001 if none), which closes
        // the forming one; a negative size sells.
        static void Bar(TestHost host, double size, params double[] prices)
        {
            host.Next = host.Next.AddSeconds(59 - host.Next.Second);
            foreach (double p in prices.DefaultIfEmpty(6001)) host.Trade(p, Math.Abs(size), size > 0);
        }

        static TestHost Licensed(params Rule[] modules)
        {
            var host = new TestHost();
            host.PassLicenceGate();
            host.AllowModules(modules);
            return host;
        }

        [Fact]
        public void Vwap_ReachesTheNewestLiveClosedBar()
        {
            using var host = Licensed(Rule.Level7);
            host.Indicator.VwapBandsEnabled = true;
            for (int i = 0; i < 4; i++) Bar(host, 5);
            host.Paint().Dispose();

            var points = TestHost.Get<IList>(host.Indicator, "_vwapBandsHistory");
            Assert.Equal(host.Indicator.Time(1), TestHost.Get<DateTime>(points[points.Count - 1], "BarTime"));
        }

        [Fact]
        public void CompositeProfileMap_IsDrawnAtTheRightFromTheCompositeEngine()
        {
            using var host = Licensed(Rule.Level5);
            Bar(host, 5);
            using var frame = host.Paint();
            // The map's dark backdrop fills the right 30% of the window, 4 px inside its edge.
            int backdrop = Enumerable.Range(10, 480).Count(y =>
            {
                var c = frame.GetPixel(893, y);
                return Math.Abs(c.R - 11) <= 2 && Math.Abs(c.G - 14) <= 2 && Math.Abs(c.B - 22) <= 2;
            });
            Assert.True(backdrop > 300, backdrop.ToString());
        }

        [Fact]
        public void LvnRanking_FindsTheThinPriceOfALiveBar()
        {
            using var host = Licensed();
            host.Indicator.LvnRankingEnabled = true;
            // Heavy on both sides of 6000.50, thin at it; the next bar closes this one.
            Bar(host, 10, 6000, 6000.25, 6000.75, 6001);
            host.Trade(6000.5, 1, true);
            Bar(host, 1);
            host.Paint().Dispose();

            var nodes = TestHost.Get<List<(double Price, double Score, bool Broken)>>(host.Indicator, "_lvnRankNodes");
            Assert.Equal(6000.5, Assert.Single(nodes).Price);
        }

        [Fact]
        public void CalibrationBox_RatesTheDeltaFlipsOverTheClosedBars()
        {
            QualityMonitor.Reset();
            using var host = Licensed(Rule.Level8);
            host.Indicator.CalibrationAdvisorEnabled = true;
            // One flip (a selling bar, then buying ones) over 30 closed bars.
            Bar(host, -200);
            for (int i = 0; i < 31; i++) Bar(host, 200);
            host.Paint().Dispose();

            var report = QualityMonitor.GetReport(Resources.TextResources.OM());
            Assert.Equal(30, report.Samples);
            Assert.Equal(3.3, report.Percent);
        }
    }
}
