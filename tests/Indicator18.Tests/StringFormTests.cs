using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using TradingPlatform.BusinessLayer;
using TradingPlatform.BusinessLayer.Chart;
using TradingPlatform.BusinessLayer.Native;
using Xunit;
using TextResources = Resources.TextResources;

namespace Indicator18.Tests
{
    // Texts the jobs build from the hidden strings used as formats and file headers: a price in the
    // DOM window, the detailed panel, the footprint cache on disk, the licence status in the name badge.
    [Collection("Platform statics")]
    public class StringFormTests
    {
        const BindingFlags All = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        [Fact]
        public void DomWindow_MarkStatusPrintsTheLadderPriceOfAOnePointSymbol()
        {
            using var host = new TestHost();
            host.Symbol.TickSize = 1;
            host.AllowModules(Trading.ComponentRegistry.ComponentRule.Level17);
            host.Indicator.Settings = new[] { new SettingItem("DOM ladder", true) };
            host.Indicator.Update(UpdateReason.NewTick);
            host.Symbol.PushLevel2(new Level2Quote(QuotePriceType.Bid, 5999, 10));
            host.Symbol.PushLevel2(new Level2Quote(QuotePriceType.Ask, 6000, 10));
            // The chart's UI thread: its first mouse move captures the context the marks are drawn on.
            SynchronizationContext.SetSynchronizationContext(new SynchronizationContext());
            host.Indicator.DqHoverUpdate(new ChartMouseNativeEventArgs(host.Chart.MainWindow, 10, 10, NativeMouseButtons.None, 0));
            Assert.True(host.Indicator.DomWinChartTick());
            Form f = null;
            for (int i = 0; i < 200 && !(f != null && f.IsHandleCreated); i++) { Thread.Sleep(50); f = TestHost.Get<Form>(host.Indicator, "_domWinForm"); }
            // One frame lays out the ladder rows; then M over the 6001 row marks it.
            // (Ticks follow until the book has reached the window.)
            var row = Rectangle.Empty;
            for (int i = 0; i < 100 && row.IsEmpty; i++)
            {
                host.Indicator.Update(UpdateReason.NewTick);
                f.Invoke(new Action(() => { using var bmp = new Bitmap(f.ClientSize.Width, f.ClientSize.Height); using var g = Graphics.FromImage(bmp); TestHost.Call(f, "PaintDom", g); }));
                row = TestHost.Get<List<(Rectangle R, long Tk)>>(f, "ladderHitAreas").Find(x => x.Tk == 6001).R;
                if (row.IsEmpty) Thread.Sleep(50);
            }
            int y = row.Y + (int)TestHost.Call(f, "TitleBarOffset") + row.Height / 2;
            f.Invoke(new Action(() => TestHost.Call(f, "OnMouseMove", new MouseEventArgs(MouseButtons.None, 0, row.X + row.Width / 2, y, 0))));
            f.Invoke(new Action(() => TestHost.Call(f, "OnKeyDown", new KeyEventArgs(Keys.M))));
            Assert.Equal(TextResources.ayA() + "6001", TestHost.Get<string>(f, "statusMessage"));
        }

        [Fact]
        public void DetailedPanel_PrintsTheStrengthAndTheNewestSignalsNumbers()
        {
            using var host = new TestHost(200);
            var render = TestHost.Get<object>(host.Indicator, "renderEngine");
            var snapshot = (Model.StrategyContext)TestHost.Call(render, "BuildPanel", true);
            // No setting selects the detailed surface or the fast pivots: the test sets them on the
            // newest closed bar, with one buy in the fast history.
            var bar = snapshot.CurrentBar;
            bar.SurfaceMode = Model.IndicatorSurfaceMode.Detailed;
            bar.UsesFastPivots = true;
            snapshot.FastPivots.Add(new App.Planning.PivotLevel { BarAbsIndex = 190, BarIndex = 190, Signal = 1, Score = 2, Confidence01 = 1 });
            var lines = ((Model.StrategyConfig)TestHost.Call(render, "RenderPanel", snapshot)).Lines;
            Assert.Contains(lines, l => l.StartsWith(TextResources.BAC() + bar.Strength + TextResources.BAc()));
            string newest = Assert.Single(lines, l => l.StartsWith("SummaryNewestPrefix"));
            Assert.StartsWith("SummaryNewestPrefix190SummaryFieldSep", newest);
            Assert.Contains("SummarySigned2", newest);
            Assert.EndsWith("SummaryConfPrefix1", newest);
        }

        static readonly string CacheDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), TextResources.DataFolderName(), "BigTradesCache");

        // The cells of each level of the one-minute footprint bar that holds the time at.
        static string Bar(TestHost host, DateTime at)
        {
            lock (TestHost.Get<object>(host.Indicator, "_fpLock"))
            {
                if (!(TestHost.Get<IDictionary>(host.Indicator, "_fpByInterval")[TimeSpan.TicksPerMinute] is IDictionary bars) || !(bars[at.Ticks - at.Ticks % TimeSpan.TicksPerMinute] is object bar)) return "";
                return string.Join(",", ((Dictionary<long, double[]>)bar.GetType().GetField("barValues", All).GetValue(bar)).OrderBy(c => c.Key).Select(c => c.Key + ":" + string.Join("/", c.Value)));
            }
        }

        static string WaitFor(Func<string> get, Func<string, bool> done)
        {
            string v = get();
            for (int i = 0; i < 200 && !done(v); i++) { Thread.Sleep(50); v = get(); }
            return v;
        }

        [Fact]
        public void FootprintCache_WrittenByOneChartIsReloadedByTheNext()
        {
            if (Directory.Exists(CacheDir)) foreach (var f in Directory.GetFiles(CacheDir, "ES" + TextResources.OQ() + "*")) File.Delete(f);
            var engineOn = new[] { new SettingItem("Footprint tick engine (level source)", true), new SettingItem("Engine enabled (tick-based)", false) };
            // The live tape is stamped with the wall clock: the prints go into the bar of this minute.
            if (DateTime.UtcNow.Second >= 57) Thread.Sleep(3500);
            var now = DateTime.UtcNow;
            string saved;
            using (var first = new TestHost())
            {
                first.Indicator.Settings = engineOn;
                foreach (var (p, buy) in new[] { (6001.00, true), (6001.25, true), (6001.00, false), (6000.75, false) }) first.Trade(p, 5, buy);
                saved = Bar(first, now);
                Assert.NotEqual("", saved);
                // The next update past the save throttle writes the bars as they are now.
                Thread.Sleep(700);
                first.Indicator.Update(UpdateReason.NewTick);
                WaitFor(() => TestHost.Get<int>(first.Indicator, "_fpSaveIoInFlight").ToString(), v => v == "0");
            }
            using var next = new TestHost();
            next.Indicator.Settings = engineOn;
            next.Indicator.Update(UpdateReason.NewTick);
            Assert.Equal(saved, WaitFor(() => Bar(next, now), v => v != ""));
        }

        [Fact]
        public void RefusedLicence_StatusShowsTheFailureMarkInAClosedNameTag()
        {
            using var host = new TestHost();
            host.Indicator.Settings = new[] { new SettingItem("License key", "KEY-THE-STAND-IN-REFUSES") };
            for (int i = 0; i < 300 && host.Indicator.GetLicenseStatus() == null; i++) Thread.Sleep(50);
            var refused = host.Indicator.GetLicenseStatus();
            Assert.False(refused.IsActive);
            // The frame passes the wall in the test only, and its status still speaks of the refusal.
            host.PassLicenceGate();
            TestHost.Set(TestHost.Get<object>(host.Indicator, "_licenseGate"), "cachedResult", refused);
            host.Paint().Dispose();
            Assert.StartsWith("✕ ", host.Indicator.LicenseStatusDisplay);
            Assert.EndsWith("  [" + host.Indicator.LicenseStatusDisplay + "]", host.Indicator.Name);
        }
    }
}
