using System;
using System.Collections;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using TradingPlatform.BusinessLayer;
using Xunit;

namespace Indicator18.Tests
{
    // Shares the platform statics (big-trade store, caches) with the other feed tests.
    [Collection("Platform statics")]
    public class PaintTests
    {
        private const BindingFlags All = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        private static object F(object x, string n) => x.GetType().GetField(n, All)?.GetValue(x) ?? x.GetType().GetProperty(n, All).GetValue(x);

        // Footprint host. The live tape is stamped with the wall clock (CaptureLastPrint), so the
        // prints (price, buy volume, sell volume) go into the bar of the current minute; then an
        // empty print (dropped by the tape) at closePrice opens the next chart bar and closes it.
        // Big-trade detection (shared by every instance) is off unless a test needs it.
        private static (TestHost Host, DateTime BarA) FootprintHost(double closePrice, (double P, double Buy, double Sell)[] levels, bool bigTrades = false)
        {
            // The tick engine keeps its tape on disk per symbol and interval and loads it when it starts.
            if (System.IO.Directory.Exists(CacheDir)) foreach (var f in System.IO.Directory.GetFiles(CacheDir, "ES" + Resources.TextResources.OQ() + "*")) System.IO.File.Delete(f);
            var host = new TestHost();
            host.PassLicenceGate();
            host.Indicator.Settings = new[] { new SettingItem("Footprint tick engine (level source)", true), new SettingItem("Engine enabled (tick-based)", bigTrades) };
            host.Indicator.Update(UpdateReason.HistoricalBar);
            if (DateTime.UtcNow.Second >= 58) Thread.Sleep(2500);
            var now = DateTime.UtcNow;
            var barA = new DateTime(now.Ticks - now.Ticks % TimeSpan.TicksPerMinute, DateTimeKind.Utc);
            host.Next = barA;
            foreach (var l in levels)
            {
                if (l.Buy > 0) host.Trade(l.P, l.Buy, true);
                if (l.Sell > 0) host.Trade(l.P, l.Sell, false);
            }
            host.Next = barA.AddMinutes(1);
            host.Trade(closePrice, 0, true);
            host.Chart.BarsWidth = 60;
            host.Chart.MainWindow.FitPrices();
            return (host, barA);
        }

        private static readonly (double, double, double)[] BarLevels =
            { (6002.00, 6, 4), (6001.75, 30, 2), (6001.50, 30, 3), (6001.25, 25, 2), (6001.00, 5, 5), (6000.75, 0, 8), (6000.50, 4, 0) };

        // A frame painted through the chart after switching the settings as a user would.
        internal static Bitmap Frame(TestHost host, params SettingItem[] settings)
        {
            if (settings.Length > 0) host.Indicator.Settings = settings;
            return host.Paint();
        }

        // How many pixels of rows y-1..y+1 between x0 and x1 differ between two frames.
        internal static int Diff(Bitmap a, Bitmap b, int y, int x0, int x1) =>
            Enumerable.Range(x0, x1 - x0 + 1).Sum(x => Enumerable.Range(y - 1, 3).Count(r => a.GetPixel(x, r).ToArgb() != b.GetPixel(x, r).ToArgb()));

        // Whether any pixel of rows y-1..y+1 between x0 and x1 is within 3 per channel of c (alpha included).
        private static bool RowHas(Bitmap bmp, int y, int x0, int x1, Color c) =>
            Enumerable.Range(x0, x1 - x0 + 1).SelectMany(x => new[] { bmp.GetPixel(x, y - 1), bmp.GetPixel(x, y), bmp.GetPixel(x, y + 1) }).Any(p => Math.Abs(p.A - c.A) <= 3 && Math.Abs(p.R - c.R) <= 3 && Math.Abs(p.G - c.G) <= 3 && Math.Abs(p.B - c.B) <= 3);

        private static int Y(TestHost host, double price) => (int)Math.Round(host.Chart.MainWindow.GetChartY(price));

        [Fact]
        public void CurrentBarHighlight_TintsEachBodyByDirectionBeforeTheLicenceWall()
        {
            using var host = new TestHost();
            var w = host.Chart.MainWindow;
            using var lit = host.Paint();
            host.Indicator.Settings = new[] { new SettingItem("Current bar highlight", false) };
            using var bare = host.Paint();
            // Offset 1 is an up bar, offset 0 a down bar (TestHost's pattern); alpha 60 over the body.
            foreach (var (off, hl) in new[] { (1, Color.FromArgb(80, 220, 120)), (0, Color.FromArgb(240, 100, 120)) })
            {
                int x = (int)w.GetChartX(host.History.Time(off)) + 4, y = (int)((w.GetChartY(host.History.Open(off)) + w.GetChartY(host.History.Close(off))) / 2);
                Color b = bare.GetPixel(x, y), l = lit.GetPixel(x, y);
                Assert.InRange(l.R, b.R + (hl.R - b.R) * 60 / 255 - 2, b.R + (hl.R - b.R) * 60 / 255 + 2);
                Assert.InRange(l.G, b.G + (hl.G - b.G) * 60 / 255 - 2, b.G + (hl.G - b.G) * 60 / 255 + 2);
                Assert.InRange(l.B, b.B + (hl.B - b.B) * 60 / 255 - 2, b.B + (hl.B - b.B) * 60 / 255 + 2);
            }
        }

        [Fact]
        public void FootprintCluster_PaintsTheTapesLevelsOfEachBar()
        {
            var (host, barA) = FootprintHost(6002.50, BarLevels);
            using var _ = host;
            using var bmp = host.Paint();
            var s = ((IDictionary)F(host.Indicator, "_fpBarCache"))[barA.Ticks];
            Assert.Equal('t', F(s, "Origin"));
            Assert.Equal(124.0, F(s, "Volume"));
            Assert.Equal(100.0 - 24.0, F(s, "Delta"));
            Assert.Equal(6001.50, F(s, "PocPrice"));
            Assert.Equal(new[] { 6002.00, 6001.75, 6001.50, 6001.25, 6001.00, 6000.75, 6000.50 }, ((IList)F(s, "Levels")).Cast<object>().Select(l => (double)F(l, "Price")));
            // Bid x ask columns: sells left of the bar axis, buys right, in the row's top margin (above the text).
            float axis = ((System.Collections.Generic.Dictionary<long, float>)F(host.Indicator, "_barAxisXByTk"))[barA.Ticks];
            float rowH = (float)(host.Chart.MainWindow.GetChartY(6000) - host.Chart.MainWindow.GetChartY(6000.25));
            Color Cell(double price, int side) => bmp.GetPixel((int)axis + side * 8, (int)(host.Chart.MainWindow.GetChartY(price) - rowH / 2 + 3));
            Color sellOnly = Cell(6000.75, -1), buyHeavy = Cell(6001.75, 1), emptyBuy = Cell(6000.75, 1);
            Assert.True(sellOnly.R > sellOnly.G + 40, sellOnly.ToString());
            Assert.True(buyHeavy.G > buyHeavy.R + 40, buyHeavy.ToString());
            Assert.True(emptyBuy.R < sellOnly.R - 30 && emptyBuy.G < buyHeavy.G - 30, emptyBuy.ToString());
        }

        [Fact]
        public void ClosedFootprintBar_FeedsNakedPocZeroPrintAuctionAndStackedZoneUntilPriceTradesThrough()
        {
            using (var other = new TestHost()) { other.PassLicenceGate(); other.Paint().Dispose(); } // a chart of 8 px bars painted first keeps its own cluster width
            var (host, barA) = FootprintHost(6002.50, BarLevels);
            using var _ = host;
            // Each line at its row to the right edge and not at the other row: the auction is one-sided
            // only at the high, the zone spans the three stacked ask imbalances (6001.75..6001.25).
            // (Rows clear of the labels, which move aside for one another when an overlay is toggled.)
            var lines = new[] { ("Footprint: extend naked POC", 6001.50, 6001.00), ("Zero prints", 6000.75, 6001.50),
                ("Footprint: show unfinished auction", 6002.00, 6000.50), ("Footprint: extend stacked imbalance zones", 6001.75, 6001.00) };
            host.Indicator.Settings = lines.Select(l => new SettingItem(l.Item1, true)).ToArray();
            host.Paint().Dispose(); // the cluster measures the closed bar after these lines have painted
            using var all = host.Paint();
            int xA = (int)host.Chart.MainWindow.GetChartX(barA), right = 895;
            foreach (var (name, at, notAt) in lines)
            {
                using var without = Frame(host, new SettingItem(name, false));
                Assert.True(Diff(all, without, Y(host, at), right - 20, right) > 0, name);
                Assert.Equal(0, Diff(all, without, Y(host, notAt), right - 20, right));
                host.Indicator.Settings = new[] { new SettingItem(name, true) };
            }
            // A print at the POC in the next bar ends the naked POC there.
            host.Trade(6001.50, 1, false);
            using var after = host.Paint();
            using var noPoc = Frame(host, new SettingItem(lines[0].Item1, false));
            Assert.Equal(0, Diff(after, noPoc, Y(host, 6001.50), right - 20, right));
            Assert.True(Diff(after, noPoc, Y(host, 6001.50), xA + 10, xA + 50) > 0);
        }

        private static readonly string CacheDir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), Resources.TextResources.DataFolderName(), "BigTradesCache");
        private static readonly string RpCacheFile = Resources.TextResources.RangeProfileCachePrefix() + "ES" + Resources.TextResources.CacheFileExtension();
        private const TradingPlatform.BusinessLayer.Native.NativeMouseButtons Left = TradingPlatform.BusinessLayer.Native.NativeMouseButtons.Left;

        // Range-profile host: the footprint bar A, the profile on with its draw button, and a box
        // dragged over bar A with the chart mouse (button, press in bar A, release in bar B).
        private static (TestHost Host, DateTime BarA, string BoxId) RangeProfileHost(params SettingItem[] more)
        {
            foreach (var f in new[] { Resources.TextResources.RangeProfileOwnedFileName(), Resources.TextResources.agW(), RpCacheFile })
                System.IO.File.Delete(System.IO.Path.Combine(CacheDir, f));
            var (host, barA) = FootprintHost(6002.50, BarLevels);
            Frame(host, new[] { new SettingItem("Range profile on rectangles", true), new SettingItem("Range profile draw button (on-chart)", true) }.Concat(more).ToArray()).Dispose();
            var btn = (Rectangle)F(host.Indicator, "_rpBtnRect");
            host.Chart.RaiseMouseClick(btn.X + btn.Width / 2, btn.Y + btn.Height / 2, Left);
            int xA = (int)host.Chart.MainWindow.GetChartX(barA);
            host.Chart.RaiseMouseDown(xA + 10, Y(host, 6002.25), Left);
            host.Chart.RaiseMouseMove(xA + 80, Y(host, 6000.25), Left);
            host.Chart.RaiseMouseUp(xA + 80, Y(host, 6000.25), Left);
            return (host, barA, host.Chart.Drawings.GetAll(null).Single().Id);
        }

        // Another instance started with the saved settings on a chart holding the same box, as a
        // reopened workspace is; it reads the box files in its first frame.
        private static TestHost Reopened(TestHost host)
        {
            var other = new TestHost();
            other.PassLicenceGate();
            other.Chart.Drawings.Add(host.Chart.Drawings.GetAll(null).Single());
            Frame(other, host.Indicator.Settings.ToArray()).Dispose();
            return other;
        }

        // The POC line colour (255, 200, 80) under the box's own fill (dodger blue at alpha 40).
        private static readonly Color PocUnderBox = Color.FromArgb(219, 191, 107);

        [Fact]
        public void RangeProfile_BoxDrawnWithTheChartMouse_ProfilesTheTapeAndKeepsTheBoxOnDisk()
        {
            var (host, barA, id) = RangeProfileHost();
            using var _ = host;
            // The release makes a platform rectangle, fitted to the high and low of the bars it spans.
            var box = host.Chart.Drawings.GetAll(null).Single();
            Assert.Equal(TradingPlatform.BusinessLayer.Chart.DrawingType.Rectangle, box.Type);
            Assert.Equal((barA, 6002.00), box.GetPoint(0));
            Assert.Equal((barA.AddMinutes(1), 6000.50), box.GetPoint(1));
            // Layer 0: the volume histogram grows from the box's right edge, the POC row (6001.50, a
            // row per tick upward from its price) in the POC colour; layer 1: the POC line through that row.
            // The footprint cells, which paint over layer 0, are switched off.
            using var frame = Frame(host, new SettingItem("Footprint cluster cells enabled", false));
            int xR = (int)host.Chart.MainWindow.GetChartX(barA.AddMinutes(1)), xL = (int)host.Chart.MainWindow.GetChartX(barA);
            Color poc = frame.GetPixel(xR - 3, Y(host, 6001.625)), vol = frame.GetPixel(xR - 3, Y(host, 6001.125));
            Assert.True(poc.R > poc.B + 100, poc.ToString());
            Assert.True(vol.B > vol.R, vol.ToString());
            Assert.True(RowHas(frame, Y(host, 6001.625), xL + 5, xR - 5, PocUnderBox));
            // The owned-box file written on creation and the profile cache line are read back by another instance.
            for (int i = 0; i < 40 && !System.IO.File.Exists(System.IO.Path.Combine(CacheDir, RpCacheFile)); i++) Thread.Sleep(50);
            using var other = Reopened(host);
            var anchors = (System.Collections.Generic.Dictionary<string, (long, double, long, double)>)F(other.Indicator, "_rpOwnedAnchors");
            Assert.Equal((barA.Ticks, 6000.50, barA.AddMinutes(1).Ticks, 6002.00), anchors[id]);
            object built = ((IDictionary)F(host.Indicator, "_rpCache"))[id], loaded = ((IDictionary)F(other.Indicator, "_rpCache"))[id];
            foreach (var f in new[] { "dwm", "dwn", "dwo" }) Assert.Equal((IEnumerable)F(built, f), (IEnumerable)F(loaded, f));
            Assert.Equal(24006L, F(loaded, "dwq"));
            using var bare = Frame(host, new SettingItem("Range profile on rectangles", false));
            Assert.False(RowHas(bare, Y(host, 6001.625), xL + 5, xR - 5, PocUnderBox));
            Assert.True(Diff(frame, bare, Y(host, 6001.625), xR - 3, xR - 3) > 0 && Diff(frame, bare, Y(host, 6001.125), xR - 3, xR - 3) > 0);
        }

        [Fact]
        public void RangeProfileChips_SetTheBoxsOwnSourceThroughThePopupAndTheBoxConfigFileReadsBack()
        {
            var (host, barA, id) = RangeProfileHost(new SettingItem("Range profile quick chips (click under box)", true));
            using var _ = host;
            var ind = host.Indicator;
            host.Paint().Dispose();
            // The right-source chip (action 1) of the new box opens its popup; the row of source 3 applies it to this box only.
            var chip = ((System.Collections.Generic.List<(Rectangle, byte, string)>)F(ind, "_rpChips")).Single(c => c.Item2 == 1 && c.Item3 == id).Item1;
            Assert.True(host.Chart.RaiseMouseClick(chip.X + chip.Width / 2, chip.Y + chip.Height / 2, Left).Handled);
            host.Paint().Dispose();
            var row = ((System.Collections.Generic.List<(Rectangle, int)>)F(ind, "_rpPopupItems")).Single(r => r.Item2 == 3).Item1;
            host.Chart.RaiseMouseClick(row.X + row.Width / 2, row.Y + row.Height / 2, Left);
            Assert.Equal(1, ind.RangeProfileRightSource);
            using var other = Reopened(host);
            var cfg = ((IDictionary)F(other.Indicator, "_rpBoxCfg"))[id];
            Assert.Equal(3, F(cfg, "a"));
            Assert.Equal(ind.RangeProfileLeftSource, F(cfg, "dxb"));
            Assert.Equal(ind.RangeProfileShowPoc, F(cfg, "dxd"));
            Assert.Equal(ind.RangeProfilePocColor.ToArgb() & 0xFFFFFF, F(cfg, "D"));
        }

        [Fact]
        public void BarStatsGrid_ShowsEachBarsTapeVolumeAndDeltaInAStripUnderTheBars()
        {
            var (host, barA) = FootprintHost(6002.50, BarLevels);
            using var _ = host;
            const string grid = "Bar stats grid enabled (per-bar Vol/Delta/MaxD/MinD/V-s/Dur)";
            using var bmp = Frame(host, new SettingItem(grid, true),
                new SettingItem("Bar stats: show Volume row", true), new SettingItem("Bar stats: show Delta row", true), new SettingItem("Bar stats: show Max Delta row", true));
            int a = host.History.Count - 2;
            Assert.Equal(barA, ((DateTime[])F(host.Indicator, "_bsgTimes"))[a]);
            Assert.Equal(124.0, ((double[])F(host.Indicator, "_bsgVolume"))[a]);
            Assert.Equal(76.0, ((double[])F(host.Indicator, "_bsgDelta"))[a]);
            Assert.Equal(85.0, ((double[])F(host.Indicator, "_bsgMaxDelta"))[a]); // running delta peaks after the buys at 6001.00
            // Three rows above the bottom edge, nothing above them (under the bar before A, clear of A's cells).
            int x = (int)host.Chart.MainWindow.GetChartX(barA) - 30;
            using var off = Frame(host, new SettingItem(grid, false));
            Assert.True(Diff(bmp, off, 490, x, x) > 0);
            Assert.Equal(0, Diff(bmp, off, 400, x, x));
        }

        [Fact]
        public void ExecutionStrength_GaugesBuyAgainstSellVolumeOfTheRecentBars()
        {
            var (host, _) = FootprintHost(6002.50, BarLevels);
            using var __ = host;
            using var bmp = Frame(host, new SettingItem("Execution strength gauge", true));
            using var off = Frame(host, new SettingItem("Execution strength gauge", false));
            // Buys 100 against sells 24 (417 %) fill the track with the buy colour from its middle (x 134)
            // to its right end (x 254); the left half stays the bare track.
            int y = 500 - 56 + 8;
            Color right = bmp.GetPixel(250, y), left = bmp.GetPixel(20, y);
            Assert.True(right.B - right.R > 60, right.ToString());
            Assert.True(Diff(bmp, off, y, 20, 20) > 0 && Math.Abs(left.B - left.R) < 30, left.ToString());
        }

        [Fact]
        public void TapeMeter_ProfilesTheSessionTapeBesideTheNewestBar()
        {
            var (host, _) = FootprintHost(6002.50, BarLevels);
            using var __ = host;
            using var bmp = Frame(host, new SettingItem("Tape meter", true));
            var rect = (Rectangle)F(host.Indicator, "_tmRect");
            Assert.True(rect.Width >= 120 && rect.Right <= 892, rect.ToString());
            var profile = F(((IList)F(host.Indicator, "_tmLayers"))[0], "Profile");
            Assert.Equal(24006L, F(profile, "dwq")); // POC 6001.50
            Assert.Equal(124.0, F(profile, "dwt"));
            using var off = Frame(host, new SettingItem("Tape meter", false));
            Assert.True(Diff(bmp, off, Y(host, 6001.50), rect.X + rect.Width / 2, rect.X + rect.Width / 2) > 0);
        }

        [Fact]
        public void TapeSpeedGauge_SplitsTheLiveTapeIntoWavesOnItsCard()
        {
            using var host = new TestHost();
            host.PassLicenceGate();
            host.Indicator.Settings = new[] { new SettingItem("Footprint tick engine (level source)", true), new SettingItem("Tape speed gauge", true) };
            // An 8-tick leg up, then 4 ticks back (the reversal that ends a wave), 10 lots a print.
            var prices = new[] { 6000.00, 6000.50, 6001.00, 6001.50, 6002.00, 6001.50, 6001.00 };
            for (int i = 0; i < prices.Length; i++) host.Trade(prices[i], 10, i < 5);
            using var bmp = host.Paint();
            Assert.Equal(8, F(host.Indicator, "_twUpNet"));
            Assert.Equal(50.0, F(host.Indicator, "_twUpVol"));
            Assert.Equal(0L, F(host.Indicator, "_twDnEndSec"));
            // The card (176 x 212) sits at the right edge, 8 px in, at the height the gauge keeps.
            int top = (int)F(host.Indicator, "_tapeGaugeYLast");
            using var off = Frame(host, new SettingItem("Tape speed gauge", false));
            Assert.True(Diff(bmp, off, top + 106, 900 - 8 - 88, 900 - 8 - 88) > 0);
            Assert.Equal(0, Diff(bmp, off, top + 106, 900 - 8 - 176 - 20, 900 - 8 - 176 - 20));
        }

        [Fact]
        public void VolumeShelves_MarkTheLevelThatOutweighsItsWindowOnAWorker()
        {
            // Nine levels of 10 and one of 200 at 6001.00: only that level passes 2.5 x the window's mean (29).
            var levels = Enumerable.Range(0, 10).Select(i => (6000.00 + 0.25 * i, i == 4 ? 120.0 : 6.0, i == 4 ? 80.0 : 4.0)).ToArray();
            var (host, barA) = FootprintHost(6002.50, levels);
            using var _ = host;
            Frame(host, new SettingItem("Volume shelves", true)).Dispose();
            for (int i = 0; i < 100 && !(F(host.Indicator, "_vsJob") is object job && (bool)F(job, "IsDone")); i++) Thread.Sleep(20);
            using var bmp = host.Paint();
            var life = (IDictionary)F(host.Indicator, "_vsLife");
            Assert.Equal(1, life.Count);
            var shelf = life.Values.Cast<object>().Single();
            Assert.Equal(6001.00, F(shelf, "Price"));
            Assert.Equal(120.0, F(shelf, "BuyVolume"));
            Assert.Equal(80.0, F(shelf, "SellVolume"));
            using var off = Frame(host, new SettingItem("Volume shelves", false));
            Assert.True(Diff(bmp, off, Y(host, 6001.00), 890, 890) > 0);
        }

        [Fact]
        public void BigTradeListButton_OpensTheListWindowWithTheBurstAndClosesIt()
        {
            // The burst is clustered on the wall clock (0.8 s); a run slowed by the machine can split it, so it is tried again.
            Assert.True(OpenListWithBurst() || OpenListWithBurst() || OpenListWithBurst());
        }

        private static bool OpenListWithBurst()
        {
            var start = DateTime.UtcNow;
            var (host, _) = FootprintHost(6002.50, BarLevels, bigTrades: true);
            using var __ = host;
            var ind = host.Indicator;
            // The 124 lots within the 0.8 s window make one big-trade cluster once it has gone stale.
            Thread.Sleep(1200);
            ind.Update(UpdateReason.NewTick);
            ind.Settings = new[] { new SettingItem("Big trade list", true) };
            host.Paint().Dispose();
            var btn = (Rectangle)F(ind, "_btlBtnRect");
            Assert.True(host.Chart.RaiseMouseClick(btn.X + 5, btn.Y + 5, Left).Handled);
            for (int i = 0; i < 100 && !(bool)F(ind, "BtwOpen"); i++) Thread.Sleep(50);
            object row = null;
            try
            {
                Assert.True((bool)F(ind, "BtwMine"));
                for (int i = 0; i < 40 && row == null; i++)
                {
                    Thread.Sleep(50);
                    host.Paint().Dispose();
                    row = ((Array)F(TestHost.Get<object>(ind, "s_btwPub"), "Items")).Cast<object>().SingleOrDefault(r => (DateTime)F(r, "Time") >= start);
                }
                if (row != null)
                {
                    Assert.Equal(124.0, F(row, "Volume"));
                    Assert.Equal((6000.50 + 6002.00) / 2, F(row, "Price"));
                    // The mouse over the row, on the window's thread, shows its price on the 0.25 grid.
                    var f = TestHost.Get<Form>(typeof(Indicator18), "s_btwForm");
                    string tip = (string)f.Invoke(new Func<string>(() =>
                    {
                        f.Refresh();
                        int i = ((Array)F(f, "bars")).Cast<object>().ToList().FindIndex(r => (double)F(r, "Price") == 6001.25);
                        var rect = ((System.Collections.Generic.List<Rectangle>)F(f, "barRects"))[i];
                        TestHost.Call(f, "OnMouseMove", new MouseEventArgs(MouseButtons.None, 0, rect.X + 20, rect.Y + rect.Height / 2, 0));
                        return (string)F(F(F(f, "tooltip"), "tooltip_window"), "Text");
                    }));
                    Assert.Contains("6001.25", tip);
                }
            }
            finally { btn = (Rectangle)F(ind, "_btlBtnRect"); host.Chart.RaiseMouseClick(btn.X + 5, btn.Y + 5, Left); }
            for (int i = 0; i < 100 && (bool)F(ind, "BtwOpen"); i++) Thread.Sleep(50);
            Assert.False((bool)F(ind, "BtwOpen"));
            return row != null;
        }

        [Fact]
        public void FootprintQuickPanel_OpensFromItsChartButtonAndItsRowsToggleSettings()
        {
            using var host = new TestHost();
            host.PassLicenceGate();
            var ind = host.Indicator;
            host.Paint().Dispose();
            var btn = (Rectangle)F(ind, "_fpqBtnRect");
            Assert.True(host.Chart.RaiseMouseClick(btn.X + 5, btn.Y + 5, Left).Handled);
            host.Paint().Dispose();
            // Row 2 toggles the POC highlight and leaves the panel open.
            var row = ((System.Collections.Generic.List<(Rectangle, int, int)>)F(ind, "_fpqItems")).First(r => r.Item2 == 2).Item1;
            bool before = ind.ShowPocHighlight;
            Assert.True(host.Chart.RaiseMouseClick(row.X + row.Width / 2, row.Y + row.Height / 2, Left).Handled);
            Assert.Equal(!before, ind.ShowPocHighlight);
            Assert.True((bool)F(ind, "_fpqOpen"));
            btn = (Rectangle)F(ind, "_fpqBtnRect");
            host.Chart.RaiseMouseClick(btn.X + 5, btn.Y + 5, Left);
            Assert.False((bool)F(ind, "_fpqOpen"));
        }

        [Fact]
        public void DrawingTracker_RecordsADrawingMovedBetweenFramesBeforeTheLicenceWall()
        {
            using var host = new TestHost();
            var line = new TradingPlatform.BusinessLayer.Chart.HorizontalLineDrawing();
            line.SetPoint(0, host.History.Time(5), 6001.00);
            host.Chart.Drawings.Add(line);
            host.Paint().Dispose();
            line.SetPoint(0, host.History.Time(5), 6001.50);
            TestHost.Set(host.Indicator, "_lastAnchorMonitorUtc", DateTime.MinValue); // tracking runs once a second
            host.Paint().Dispose();
            Assert.Contains(6001.00, Trading.DrawingTracker.GetMovedPrices());
        }

        [Fact]
        public void CandleCoverBarModes_ColourTheNativeBarsAndEachNewBarWithTheCoverColour()
        {
            using var host = new TestHost();
            host.PassLicenceGate();
            Frame(host, new SettingItem("Footprint: cover mode", 2), new SettingItem("Current bar highlight", false)).Dispose();
            host.Trade(6003.00, 0, true); // an empty print opens the next bar: no volume, so no footprint cell over it
            host.Paint().Dispose(); // each frame colours the bars the next frame shows
            using var bmp = host.Paint();
            var w = host.Chart.MainWindow;
            foreach (int off in new[] { 0, 1, 3 })
            {
                int x = (int)w.GetChartX(host.History.Time(off)) + 4, y = (int)((w.GetChartY(host.History.Open(off)) + w.GetChartY(host.History.Close(off))) / 2);
                Assert.Equal(Color.FromArgb(19, 23, 34).ToArgb(), bmp.GetPixel(x, y).ToArgb());
            }
        }

        [Fact]
        public void UserBoxOverlay_OutlinesBoxesNearTheLastPriceAsActiveAndOthersAsIdle()
        {
            using var host = new TestHost();
            host.PassLicenceGate();
            host.Indicator.Settings = new[] { new SettingItem("User boxes: extras", true) };
            host.Trade(6001.00, 1, true);
            var w = host.Chart.MainWindow;
            w.FitPrices();
            var box = new TradingPlatform.BusinessLayer.Chart.RectangleDrawing { Line = { Enabled = false } }; // a box without a border of its own
            box.SetPoint(0, host.History.Time(20), 6002.00); box.SetPoint(1, host.History.Time(10), 6000.00);
            host.Chart.Drawings.Add(box);
            int x0 = (int)w.GetChartX(host.History.Time(20)), x1 = (int)w.GetChartX(host.History.Time(10)), y = Y(host, 6002.00);
            bool Green(Bitmap b) => Enumerable.Range(x0 + 10, x1 - x0 - 20).Any(x => Enumerable.Range(y - 1, 3).Select(r => b.GetPixel(x, r)).Any(c => c.G > c.R + 100 && c.G > c.B + 50));
            // Centred within 20 % of the last price: a solid green outline.
            using (var bmp = host.Paint()) Assert.True(Green(bmp));
            // With the last price far away the same box is outlined dashed grey.
            host.Symbol.Last = 8000;
            using var idle = host.Paint();
            using var off = Frame(host, new SettingItem("User boxes: extras", false));
            Assert.False(Green(idle));
            Assert.True(Diff(idle, off, y, x0 + 10, x1 - 10) > 0);
        }

        [Fact]
        public void OverlayLegend_ItsHeaderClickCollapsesTheEntryList()
        {
            using var host = new TestHost();
            host.PassLicenceGate();
            Frame(host, new SettingItem("Overlay legend (level types)", true)).Dispose();
            host.Paint().Dispose(); // from the second frame the legend sits level with the panels the first one drew
            var r = (Rectangle)F(host.Indicator, "_olToggleRect");
            int openBottom = (int)F(host.Indicator, "_olBottomY");
            Assert.True(host.Chart.RaiseMouseClick(r.X + r.Width / 2, r.Y + r.Height / 2, Left).Handled);
            using var collapsed = host.Paint();
            // Collapsed to its header pill: the one entry row (16 px) and the padding (10 px) are gone.
            Assert.Equal(openBottom - 26, (int)F(host.Indicator, "_olBottomY"));
            var pill = (Rectangle)F(host.Indicator, "_olToggleRect");
            using var off = Frame(host, new SettingItem("Overlay legend (level types)", false));
            Assert.True(Diff(collapsed, off, pill.Y + 8, pill.X + 3, pill.X + 3) > 0);
            Assert.Equal(0, Diff(collapsed, off, openBottom - 8, pill.X + 3, pill.X + 3));
        }
    }
}