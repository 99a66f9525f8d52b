using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using TradingPlatform.BusinessLayer;
using Xunit;

namespace Indicator18.Tests
{
    // The feed keeps its big-trade events, buckets and tick log in process-wide statics and in the
    // user's home, so these tests run alone.
    [CollectionDefinition("Feed", DisableParallelization = true)]
    public class FeedCollection { }

    [Collection("Feed")]
    public class FeedTests
    {
        private const BindingFlags All = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        private static readonly Type Ind = typeof(Indicator18);
        private static object F(object x, string n)
        {
            var t = x as Type ?? x.GetType();
            var o = x is Type ? null : x;
            return t.GetField(n, All)?.GetValue(o) ?? t.GetProperty(n, All)?.GetValue(o);
        }
        private static object Call(object x, string n, params object[] a) => (x as Type ?? x.GetType()).GetMethod(n, All).Invoke(x is Type ? null : x, a);
        private static void Apply(TestHost h, string label, object v) => h.Indicator.Settings = new[] { new SettingItem(label, v) };
        private static bool Wait(Func<bool> done, int ms = 5000) { for (int i = 0; i < ms / 20 && !done(); i++) Thread.Sleep(20); return done(); }

        private static readonly string Home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        private static readonly string CacheDir = Path.Combine(Home, Resources.TextResources.DataFolderName(), "BigTradesCache");
        private static void ClearCache() { if (Directory.Exists(CacheDir)) foreach (var f in Directory.GetFiles(CacheDir, "ES*")) File.Delete(f); }

        // A host whose trades land in bars of the current minute: the live tape is stamped with the
        // wall clock, the chart bars with the trade time.
        private static TestHost LiveHost()
        {
            ClearCache();
            var h = new TestHost();
            var now = DateTime.UtcNow;
            h.Next = new DateTime(now.Ticks - now.Ticks % TimeSpan.TicksPerMinute, DateTimeKind.Utc);
            return h;
        }

        // Three buys of 40 (6001.00..6001.50) inside one 800 ms window of the big-trade detector,
        // closed by a sell of 1 in the next window, or else by the stale-window flush of a chart
        // update. The windows lie on multiples of their length.
        private static void BigTradeBurst(TestHost h, bool byUpdate = false)
        {
            h.Trade(6000.75, 1, false);   // warms the feed up, in an earlier window
            long w = DateTime.UtcNow.Ticks / 8000000;
            Wait(() => DateTime.UtcNow.Ticks / 8000000 > w && DateTime.UtcNow.Ticks % 8000000 < 2000000, 2000);
            h.Trade(6001.00, 40, true); h.Trade(6001.25, 40, true); h.Trade(6001.50, 40, true);
            Thread.Sleep(byUpdate ? 1400 : 850);
            if (byUpdate) h.Indicator.Update(UpdateReason.NewTick);
            else h.Trade(6001.50, 1, false);
        }

        // A local webhook that keeps what it was sent, by path, byte for byte (Latin-1), and answers Status (with Retry-After 600 on 429).
        private sealed class Hook : IDisposable
        {
            public volatile int Status = 204;
            private readonly System.Net.HttpListener l = new System.Net.HttpListener();
            public readonly System.Collections.Concurrent.ConcurrentDictionary<string, string> Got = new System.Collections.Concurrent.ConcurrentDictionary<string, string>();
            public readonly string Url;
            public Hook()
            {
                var p = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
                p.Start(); Url = "http://127.0.0.1:" + ((System.Net.IPEndPoint)p.LocalEndpoint).Port + "/"; p.Stop();
                l.Prefixes.Add(Url); l.Start();
                new Thread(() =>
                {
                    while (l.IsListening)
                        try
                        {
                            var c = l.GetContext();
                            using (var r = new StreamReader(c.Request.InputStream, Latin1)) Got[c.Request.Url.AbsolutePath] = r.ReadToEnd();
                            if (Status == 429) c.Response.AddHeader("Retry-After", "600");
                            c.Response.StatusCode = Status; c.Response.Close();
                        }
                        catch { return; }
                }) { IsBackground = true }.Start();
            }
            public void Dispose() { try { l.Stop(); l.Close(); } catch { } }
        }

        private static readonly string HubDir = Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), Resources.TextResources.HR())).FullName;
        // The Alert Hub config with a Discord and a Slack webhook; keys in any case.
        private static void WriteHubConfig(Hook hook, bool lower) =>
            File.WriteAllText(Path.Combine(HubDir, Resources.TextResources.Hr()), lower
                ? "{\"hs_ul\":{\"ht_uu\":\"" + hook.Url + "d\"},\"ht_ul\":{\"ht_uu\":\"" + hook.Url + "s\"}}"
                : "{\"Hs_UL\":{\"HT_UU\":\"" + hook.Url + "d\"},\"Ht_UL\":{\"HT_UU\":\"" + hook.Url + "s\"}}");
        private static readonly System.Text.Encoding Latin1 = System.Text.Encoding.GetEncoding(28591);
        // The parts of a multipart form body by media type: the Discord card's JSON and its attachment.
        private static System.Collections.Generic.Dictionary<string, string> Form(string body) =>
            body.Split(new[] { body.Substring(0, body.IndexOf('\r')) }, StringSplitOptions.None).Where(x => x.StartsWith("\r\n"))
                .Select(x => x.Split(new[] { "\r\n\r\n" }, 2, StringSplitOptions.None))
                .ToDictionary(x => x[0].Split('\n').First(l => l.StartsWith("Content-Type")).Split(':', ';')[1].Trim(), x => x[1].Substring(0, x[1].Length - 2));
        private static System.Collections.Generic.IEnumerable<string> JsonStrings(System.Text.Json.JsonElement e) =>
            e.ValueKind == System.Text.Json.JsonValueKind.String ? new[] { e.GetString() }
            : e.ValueKind == System.Text.Json.JsonValueKind.Object ? e.EnumerateObject().SelectMany(x => JsonStrings(x.Value))
            : e.ValueKind == System.Text.Json.JsonValueKind.Array ? e.EnumerateArray().SelectMany(JsonStrings) : Enumerable.Empty<string>();

        // The event store itself (the sorted snapshot the painters read may be up to 0.25 s old).
        private static Indicator18.PowerTradeEvent[] Events()
        {
            lock (F(Ind, "_powerTradeLock")) return ((IEnumerable)F(Ind, "_powerTradeEvents")).Cast<Indicator18.PowerTradeEvent>().OrderBy(e => e.Time).ToArray();
        }

        [Fact]
        public void BigTradeCache_DayFilesPastRetentionAreDeletedAtStart()
        {
            ClearCache();
            Directory.CreateDirectory(CacheDir);
            string Day(DateTime d) => Path.Combine(CacheDir, "ES_" + d.ToString("yyyyMMdd") + ".csv");
            string old = Day(DateTime.UtcNow.AddDays(-8)), kept = Day(DateTime.UtcNow.AddDays(-7));
            File.WriteAllText(old, "x"); File.WriteAllText(kept, "x");
            try
            {
                using var h = new TestHost();   // retention 7 days
                Assert.Equal((false, true), (File.Exists(old), File.Exists(kept)));
            }
            finally { ClearCache(); }
        }

        [Fact]
        public void VadCache_EventsOfOneRunAreReadBackByTheNextStartForTheSameInterval()
        {
            (DateTime, double, double, double, int)[] Rows() => Events().Select(e => (e.Time, e.Total, e.Minimum, e.Maximum, e.Count)).ToArray();
            (DateTime, double, double, double, int)[] before;
            try
            {
                using (var h = LiveHost()) { BigTradeBurst(h, byUpdate: true); before = Rows(); }   // the flushing update saves the 1-minute VAD file
                Assert.Contains(before, e => e.Item4 == 120);
                // Without the day files, a chart whose last bar spans the burst's prices reads the events from the VAD file.
                foreach (var f in Directory.GetFiles(CacheDir, "ES_*")) File.Delete(f);
                using var h2 = new TestHost(2);
                Assert.Equal(before, Rows());
            }
            finally { ClearCache(); }
        }

        [Fact]
        public void BigTradeList_PublishesTheEventsAboveTheMarkerThreshold()
        {
            using var h = LiveHost();
            try
            {
                h.PassLicenceGate();
                Apply(h, "Big trade list", true);
                BigTradeBurst(h);
                // Past the wall the frame paints the list button and hooks the chart's mouse; a click
                // on the button opens the window on its own thread and the next frame publishes to it.
                h.Paint().Dispose();
                var btn = (System.Drawing.Rectangle)F(h.Indicator, "_btlBtnRect");
                h.Chart.RaiseMouseClick(btn.X + btn.Width / 2, btn.Y + btn.Height / 2, TradingPlatform.BusinessLayer.Native.NativeMouseButtons.Left);
                Assert.True(Wait(() => F(Ind, "s_btwForm") != null));
                h.Paint().Dispose();
                var pub = F(Ind, "s_btwPub");
                // Only the cluster reaches the big-trade minimum of 100; its row sits at the mid price.
                var r = Assert.Single(((Array)F(pub, "Items")).Cast<object>());
                Assert.Equal((6001.25, 120d, 120d, 0d, 1), ((double)F(r, "Price"), (double)F(r, "Volume"), (double)F(r, "BuyVolume"), (double)F(r, "SellVolume"), (int)F(r, "Side")));
                Assert.Equal(("ES", 100, 0.25), ((string)F(pub, "Caption"), (int)F(pub, "Precision"), (double)F(pub, "TickSize")));
                h.Chart.RaiseMouseClick(btn.X + btn.Width / 2, btn.Y + btn.Height / 2, TradingPlatform.BusinessLayer.Native.NativeMouseButtons.Left);
                Assert.True(Wait(() => F(Ind, "s_btwThread") == null));
            }
            finally { ClearCache(); }
        }

        [Fact]
        public void AggressionBuckets_EmitMultiPrintBucketsOfTheWantedSideOnSideChangeIdleOrQuoteShift()
        {
            using var h = new TestHost();
            int n0 = Indicator18.AggressionBucketEventCount;
            void Quote(double bid) => h.Symbol.PushQuote(new Quote(h.Next, bid, 10, bid + 0.25, 10));
            Quote(6000.75);
            h.Trade(6001, 200, true);                                                   // one print of 200: never a bucket
            h.Trade(6001, 5, false); h.Trade(6001, 30, false); h.Trade(6001, 30, false); // sells of 65 ...
            Thread.Sleep(1200);
            h.Trade(6001, 40, false);                                                  // ... closed by 1.2 s of quiet (idle 1 s)
            h.Indicator.AggressionBucketSideFilter = 1;                                // buys only
            h.Trade(6001, 40, false);                                                  // sells of 80: filtered out
            h.Trade(6001, 30, true); h.Trade(6001, 30, true);                          // buys of 60 ...
            Quote(6001.00);
            h.Trade(6001.25, 1, true);                                                 // ... closed by a one-tick quote move
            Assert.Equal(n0 + 2, Indicator18.AggressionBucketEventCount);
            var evts = ((IList)F(Ind, "_aggressionBucketEvents")).Cast<object>().Skip(n0)
                .Select(b => ((bool)F(b, "IsFinal"), (double)F(b, "Open"), (int)F(b, "TradeCount")));
            Assert.Equal(new[] { (false, 65d, 3), (true, 60d, 2) }, evts);
        }

        [Fact]
        public void ClusterSound_WritesTheDefaultTonesAndTheFeedSurvivesTheMissingPlayer()
        {
            string dir = Path.Combine(Home, Resources.TextResources.DataFolderName(), Resources.TextResources.gw());
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
            TestHost.Set(Ind, "_soundDefaultsEnsured", false);
            try
            {
                using var h = new TestHost();
                Apply(h, "Aggression bucket sound", true);
                h.Trade(6001, 30, true); h.Trade(6001, 30, true); h.Trade(6001, 1, false);   // a buy bucket of 60 closes
                // The cooldown starts once a playable file is found; the player (Windows MCI) throws here.
                Assert.True((DateTime)F(h.Indicator, "_lastClusterSoundUtc") > DateTime.UtcNow.AddSeconds(-10));
                Assert.Null(F(h.Indicator, "_sndAliasOpen"));
                h.Trade(6001, 1, false);
                Assert.Equal(4, h.Indicator.MicroTapeCaptureCount);
                // The buy tone: three 160 ms notes with two 793-sample gaps, 16-bit mono PCM at 44.1 kHz.
                var w = File.ReadAllBytes(Path.Combine(dir, Resources.TextResources.gY()));
                int data = 2 * (3 * 7056 + 2 * 793);
                Assert.Equal(44 + data, w.Length);
                string Tag(int at) => System.Text.Encoding.ASCII.GetString(w, at, 4);
                Assert.Equal(("RIFF", "WAVE", "fmt ", "data"), (Tag(0), Tag(8), Tag(12), Tag(36)));
                Assert.Equal(new[] { 36 + data, 16, 44100, 88200, data }, new[] { 4, 16, 24, 28, 40 }.Select(i => BitConverter.ToInt32(w, i)));
                Assert.Equal(new short[] { 1, 1, 2, 16 }, new[] { 20, 22, 32, 34 }.Select(i => BitConverter.ToInt16(w, i)));
                Assert.Equal(44 + 2 * 14112, new FileInfo(Path.Combine(dir, Resources.TextResources.gX())).Length);
            }
            finally { if (Directory.Exists(dir)) Directory.Delete(dir, true); }
        }

        [Fact]
        public void Microstructure_TradesQuotesAndBookFeedTheModelsAndTheTickLog()
        {
            Indicator18.ShutdownTickLogger();
            string logs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "QuaneRa_TickLogs");
            string day = DateTime.UtcNow.ToString("yyMMdd");
            string Log(string kind) => Path.Combine(logs, "ES_" + day + "_" + kind + ".csv");
            foreach (var k in new[] { "ticks", "quotes", "book", "depth" }) File.Delete(Log(k));
            using (var h = new TestHost())
            {
                Apply(h, "VPIN bucket size (contracts per volume bucket)", 100);
                h.Symbol.PushQuote(new Quote(h.Next, 6000.75, 12, 6001.00, 9));
                h.Symbol.PushLevel2(new Level2Quote(QuotePriceType.Bid, 6000.75, 12));
                Thread.Sleep(50);
                h.Symbol.PushLevel2(new Level2Quote(QuotePriceType.Ask, 6001.00, 9));
                for (int i = 0; i < 5; i++) { h.Trade(6001.00, 75, true); h.Trade(6000.75, 25, false); }
                // Five VPIN buckets of 100, each 75 bought and 25 sold.
                var vpin = h.Indicator.GetVpinResult();
                Assert.Equal((5, 0.5, 0.5), (vpin.Count, vpin.Center, vpin.Width));
                // One volume-clock bar of 500 (375 bought, 125 sold).
                var bar = Assert.IsType<Indicator18.MetaorderEntry>(h.Indicator.VolumeClockGetBar(0));
                Assert.Equal((1, 500d, 375d, 125d), (h.Indicator.VolumeClockGetCompletedBarCount(), bar.Mean, bar.Median, bar.Maximum));
                var book = (App.Planning.OhlcStats)Call(h.Indicator, "BookLast");
                Assert.Equal((6000.75, 6001.00, 12d, 9d), (book.Close, book.Open, book.Low, book.Volume));
                // A trade in the next minute closes the bar, whose evaluation hands the VPIN buckets
                // to the change-point model.
                h.Next = h.Next.AddMinutes(1);
                h.Trade(6001.00, 1, true);
                Assert.Equal(5, h.Indicator.BocpdState.Position);
            }
            // Disposing stopped the writer thread, which wrote out the rows first.
            Assert.False((bool)F(Ind, "_logThreadRun"));
            var ticks = File.ReadAllLines(Log("ticks"));
            Assert.Equal(12, ticks.Length);
            Assert.Equal(new[] { "6001", "75", "6000.75", "6001", "1" }, ticks[1].Split(',').Skip(1).Take(5));
            Assert.Equal(new[] { "6000.75", "12", "6001", "9" }, File.ReadAllLines(Log("quotes"))[1].Split(',').Skip(1).Take(4));
            Assert.Equal(new[] { "6000.75", "12", "6001", "9" }, File.ReadAllLines(Log("book")).Last().Split(',').Skip(1).Take(4));
            foreach (var k in new[] { "ticks", "quotes", "book", "depth" }) File.Delete(Log(k));
        }

        [Fact]
        public void ServerMode_FailedLoginKeepsLocalDetection()
        {
            using var h = new TestHost();
            Apply(h, "Server mode", true);
            int before = Events().Length;
            h.Trade(6001.0, 20, true);   // buffered for the server; the update after it sends the batch
            Assert.True(Wait(() => (int)F(h.Indicator, "_serverSessState") == 2 && !(bool)F(h.Indicator, "_serverSending")));
            h.Trade(6001.0, 20, true);
            Assert.Equal(1, (int)F(h.Indicator, "_serverSendCount"));   // one batch per 1.5 s
            Assert.Equal(2, ((IList)F(h.Indicator, "_serverTickBuf")).Count);
            Assert.False(Indicator18._serverModeActive);
            Assert.Equal(before + 2, Events().Length);
        }

        [Fact]
        public void OneShotPresets_SetTheirValuesAndClearTheRequest()
        {
            using var h = new TestHost();
            var ind = h.Indicator;
            Apply(h, "Symbol preset (apply once, 0=none)", 3);
            Assert.Equal((90, 75, 150, 0), (ind.PowerTradeMinTotalVolume, ind.AggressionBucketMinVolume, ind.AbsorptionMinVolume, ind.SymbolPreset));
            Apply(h, "Symbol preset (apply once, 0=none)", 1);
            Assert.Equal((60, 50, 100, 0), (ind.PowerTradeMinTotalVolume, ind.AggressionBucketMinVolume, ind.AbsorptionMinVolume, ind.SymbolPreset));
            Apply(h, "Footprint style preset (apply once, 0=none)", 3);
            Assert.Equal((4, 2, 3, false, 0), (ind.FootprintColorScheme, ind.FootprintColumnMode, ind.WideCandleOverlayStyle, ind.FootprintShowValueArea, ind.FootprintStylePreset));
        }

        [Fact]
        public void LicenceRelease_NeedsBothFlagsThenDropsTheKeyAndValidatesAgain()
        {
            using var h = new TestHost();
            var ind = h.Indicator;
            ind.Settings = new[] { new SettingItem("License key", "KEY-1"), new SettingItem("Confirm license release", true) };
            Assert.Equal(("KEY-1", false), (ind.LicenseKey, ind.ConfirmReleaseLicense));   // a lone confirmation is dropped
            var gate = F(ind, "_licenseGate");
            ind.Settings = new[] { new SettingItem("Deactivate this machine", true), new SettingItem("Confirm license release", true) };
            Assert.Equal(("", false, false), (ind.LicenseKey, ind.DeactivateThisMachine, ind.ConfirmReleaseLicense));
            var fresh = F(ind, "_licenseGate");
            Assert.NotNull(fresh);
            Assert.NotSame(gate, fresh);
            Assert.False(ind.IsLicenseValid());
        }

        [Fact]
        public void NameBadge_ShowsTheBaseNameAndTheUpdateCheckFailsQuietly()
        {
            using var h = new TestHost();
            var ind = h.Indicator;
            h.PassLicenceGate();
            // Past the wall each frame renames the indicator, with the regime the HMM reads.
            h.Paint().Dispose();
            Assert.StartsWith(F(Ind, "BaseIndicatorName") + " Adapter · REGULATORS: ACTIVE", ind.Name);
            Assert.True(Wait(() => !(bool)F(ind, "_ovUpdChecking")));
            Assert.False((bool)F(ind, "_ovUpdAvailable"));
            var checkedAt = (DateTime)F(ind, "_ovUpdLastCheckUtc");
            // The update check waits a day; without an active licence no trial is claimed.
            h.Paint().Dispose();
            Assert.Equal(checkedAt, F(ind, "_ovUpdLastCheckUtc"));
            Assert.Equal((false, DateTime.MinValue), ((bool)F(ind, "_ovTgBusy"), (DateTime)F(ind, "_ovTgLastTryUtc")));
        }

        [Fact]
        public void StartupFailure_IsPaintedAsABanner()
        {
            using var h = new TestHost();
            string text = Indicator18.DescribeStartupFailure(new Exception("outer", new InvalidOperationException(new string('x', 200))));
            Assert.Equal("InvalidOperationException: " + new string('x', 160) + "...", text);
            TestHost.Set(h.Indicator, "_startupError", text);
            using var bmp = h.Paint();
            // The banner box from (20, 20), 760 x 112, is filled nearly opaque with (26, 14, 14).
            var c = bmp.GetPixel(24, 126);
            Assert.True(Math.Abs(c.R - 26) < 20 && Math.Abs(c.G - 14) < 20 && Math.Abs(c.B - 14) < 20, c.ToString());
            var edge = bmp.GetPixel(400, 20);
            Assert.True(edge.R > 150 && edge.G < 120, edge.ToString());
        }

        [Fact]
        public void AlertHub_SendTestWritesTheTemplateFirstThenSendsTheChartAsJpegUntilA429BlocksTheChannels()
        {
            string cfg = Path.Combine(HubDir, Resources.TextResources.Hr());
            File.Delete(cfg);
            using var hook = new Hook();
            using var h = new TestHost();
            h.AllowModules(Trading.ComponentRegistry.ComponentRule.Level14);
            void SendTest() => h.Indicator.Settings = new[] { new SettingItem("Alert Hub enabled", true), new SettingItem("Alert Hub: attach chart screenshot", true), new SettingItem("Alert Hub: send test", true) };
            try
            {
                SendTest();
                Assert.Equal(Resources.TextResources.HS(), File.ReadAllText(cfg));   // first use: the template, no channel
                // A test request reads the config again; Discord gets the card as a form with the chart as a JPEG.
                WriteHubConfig(hook, true);
                SendTest();
                Assert.True(Wait(() => hook.Got.Count == 2));
                var form = Form(hook.Got["/d"]);
                using (var doc = System.Text.Json.JsonDocument.Parse(form[Resources.TextResources.e()]))
                    Assert.Contains(Resources.TextResources.IH(), JsonStrings(doc.RootElement));
                using (var img = System.Drawing.Image.FromStream(new MemoryStream(Latin1.GetBytes(form[Resources.TextResources.he()]))))
                    Assert.Equal(System.Drawing.Imaging.ImageFormat.Jpeg, img.RawFormat);
                // A rate-limit answer blocks each channel for Retry-After, at most 300 s, even for a test request.
                hook.Status = 429;
                SendTest();
                DateTime Until(string ch) => (DateTime)F(h.Indicator, "alertHub" + ch + "BackoffUntilUtc");
                Assert.True(Wait(() => Until("Slack") > DateTime.UtcNow.AddSeconds(290) && Until("Discord") > DateTime.UtcNow.AddSeconds(290)));
                Assert.True(Until("Discord") < DateTime.UtcNow.AddSeconds(301));
                hook.Got.Clear();
                hook.Status = 204;
                SendTest();
                Thread.Sleep(300);
                Assert.Empty(hook.Got);
            }
            finally { File.Delete(cfg); }
        }

        [Fact]
        public void Telegram_FilledConfigOpensTheSendWindowAndTheChannelsGetTheEscapedSignalText()
        {
            string tg = Path.Combine(HubDir, Resources.TextResources.IO()), hub = Path.Combine(HubDir, Resources.TextResources.Hr());
            File.Delete(tg);
            using var hook = new Hook();
            using var h = new TestHost();
            var ind = h.Indicator;
            try
            {
                h.AllowModules(Trading.ComponentRegistry.ComponentRule.Level14);
                WriteHubConfig(hook, false);
                ind.Settings = new[] { new SettingItem("Enable Telegram signal alerts", true), new SettingItem("Alert Hub enabled", true) };
                // A fired rule, sent as the closed-bar pass sends it, on a symbol whose name needs escaping.
                var rule = new Contracts.RuleEvaluation { RuleType = Contracts.RuleId.L1, EntryPrice = 100, StopPrice = 99.5, Target1 = 101, Target2 = 102 };
                const string sym = "E\"S\\1";
                void Fired() { Call(ind, "SendTelegramSignalAlert", rule, sym); Call(ind, "SendMultiChannelAlert", rule, sym); }
                Fired();
                // First use writes the Telegram template, which holds no token: no window opens.
                Assert.Equal(Resources.TextResources.Io(), File.ReadAllText(tg));
                Assert.Equal(DateTime.MinValue, F(ind, "_telegramConfirmedSentUtc"));
                // Discord (the JSON part of its form) and Slack get the same multi-line text, the symbol intact.
                Assert.True(Wait(() => hook.Got.Count == 2));
                var texts = new[] { Form(hook.Got["/d"])[Resources.TextResources.e()], hook.Got["/s"] }
                    .Select(j => { using var doc = System.Text.Json.JsonDocument.Parse(j); return Assert.Single(JsonStrings(doc.RootElement)); }).ToArray();
                Assert.Equal(texts[0], texts[1]);
                Assert.Contains("\n" + Resources.TextResources.IZ() + sym + Resources.TextResources.Iz() + "\n", texts[0]);
                // A filled config opens the 30 s window; a signal inside it is dropped.
                File.WriteAllText(tg, "{\"IP\":\"123:abc\",\"Ip\":\"42\"}");
                TestHost.Set(ind, "telegramConfigLoaded", false);
                Fired();
                var opened = (DateTime)F(ind, "_telegramConfirmedSentUtc");
                Assert.NotEqual(DateTime.MinValue, opened);
                Fired();
                Assert.Equal(opened, F(ind, "_telegramConfirmedSentUtc"));
            }
            finally { File.Delete(tg); File.Delete(hub); }
        }
    }
}
