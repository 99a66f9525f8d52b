using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using App.Planning;
using TradingPlatform.BusinessLayer;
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

        [Fact]
        public void SessionLevels_PublishTheNewestFinishedSession_AndFollowABandTicksChange()
        {
            using var host = Licensed();
            var ind = host.Indicator;
            // One platform session a day, 15:00-16:00 UTC; the auto profile runs from the range-profile pass.
            host.Chart.CurrentSessionContainer = new SessionsContainer(TimeZoneInfo.Utc, new TradingSession("RTH", TimeSpan.FromHours(15), TimeSpan.FromHours(16)));
            ind.Settings = new[] { new SettingItem("Range profile on rectangles", true), new SettingItem("Session levels", true),
                new SettingItem("Session levels: auto profile", true), new SettingItem("Session levels: days back", 1) };
            // Sessions on 15, 16 and 17 Dec, 20 points apart, each heaviest 0.25 above its open;
            // the newest bar (17 Dec 16:30) is after the 17th's close, so all three are finished.
            for (int d = 15; d <= 17; d++)
            {
                host.Next = new DateTime(2026, 12, d, 15, 0, 0, DateTimeKind.Utc);
                double p = 6000 + 20 * (d - 14);
                host.Trade(p, 5, true); host.Trade(p + 0.25, 50, true); host.Trade(p + 0.5, 5, false);
            }
            host.Next = new DateTime(2026, 12, 17, 16, 30, 0, DateTimeKind.Utc);
            host.Trade(6070, 1, true);
            host.Paint().Dispose();

            // (a) With days back 1 the published levels are the newest finished session's (17 Dec), not the oldest's.
            Assert.Equal("17.12", ind.VtLevels.ProfileLabel);
            Assert.Equal(6060.25, ind.VtLevels.PocTicks * ind.VtLevels.ratio);
            // (b) Only the band ticks change; once the 1 s config poll is due, the job's band follows.
            ind.Settings = new[] { new SettingItem("Session levels: band ticks", 5) };
            TestHost.Set(ind, "_vtCfgPollUtc", DateTime.MinValue);
            host.Paint().Dispose();
            Assert.Equal(5, ind.VtQpBandTicks);
        }
    }
}
