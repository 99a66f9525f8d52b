using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using TradingPlatform.BusinessLayer;
using Xunit;
using Rule = Trading.ComponentRegistry.ComponentRule;

namespace Indicator18.Tests
{
    // The alerts job from the start: events that fed trades raise go out as Alert Hub cards.
    public class AlertJobTests
    {
        // A local HTTP endpoint on this machine that keeps every request (path, body) it gets.
        private sealed class Listener : IDisposable
        {
            private readonly HttpListener http = new HttpListener();
            public readonly ConcurrentQueue<Tuple<string, string>> Requests = new ConcurrentQueue<Tuple<string, string>>();
            public readonly string Url;
            public Listener()
            {
                var free = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
                free.Start();
                Url = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/";
                free.Stop();
                http.Prefixes.Add(Url);
                http.Start();
                System.Threading.Tasks.Task.Run(async () =>
                {
                    for (;;)
                    {
                        var c = await http.GetContextAsync();
                        Requests.Enqueue(Tuple.Create(c.Request.Url.AbsolutePath, new StreamReader(c.Request.InputStream).ReadToEnd()));
                        c.Response.StatusCode = 204;
                        c.Response.Close();
                    }
                });
            }
            public string[] Bodies(string path) => Requests.Where(r => r.Item1 == path).Select(r => r.Item2).ToArray();
            public void Dispose() => http.Close();
        }

        [Fact]
        public void FedEvents_SendOneCardPerChannelInterval_AndTheMultiLineTelegramBodyIsJson()
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), Resources.TextResources.HR());
            string hub = Path.Combine(dir, Resources.TextResources.Hr()), telegram = Path.Combine(dir, Resources.TextResources.IO());
            var telegramHttp = TestHost.Get<HttpClient>(typeof(Indicator18), "telegramHttp");
            using var web = new Listener();
            using var h = new TestHost();
            try
            {
                h.PassLicenceGate();
                h.AllowModules(Rule.Level14, Rule.Level8);
                Directory.CreateDirectory(dir);
                File.WriteAllText(hub, "{\"Hs_UL\":{\"HT_UU\":\"" + web.Url + "d\"},\"Ht_UL\":{\"HT_UU\":\"" + web.Url + "s\"}}");
                // A minute sold (delta -160) and one bought from its low to its high (delta +160).
                h.Trade(6000, 80, false); h.Trade(6000, 80, false);
                h.Next = h.Next.AddMinutes(1); h.Trade(6000.5, 80, true); h.Trade(6001.5, 80, true);
                // Alerts of the events raised so far, here and by earlier tests in the process-wide
                // counters, go out on the first update; then the 2 s interval runs out.
                h.Indicator.Settings = new[] { new SettingItem("Alert Hub enabled", true), new SettingItem("Alert Hub: min seconds between sends", 2) };
                h.Indicator.Update(UpdateReason.NewTick);
                Thread.Sleep(2200);
                while (web.Requests.TryDequeue(out _)) { }
                // A sell below its middle closes the bought minute: a delta flip, whose card arrives.
                int flips = Indicator18.DeltaFlipEventCount, trapped = Indicator18.TrappedTradersEventCount;
                h.Next = h.Next.AddMinutes(1); h.Trade(6000.5, 1, false);
                Assert.Equal(flips + 1, Indicator18.DeltaFlipEventCount);
                Assert.True(SpinWait.SpinUntil(() => web.Requests.Count == 2, 5000));
                // The next minute closes that one: the buyers are trapped, but their card falls inside the interval.
                h.Next = h.Next.AddMinutes(1); h.Trade(6000.5, 1, false);
                Assert.Equal(trapped + 1, Indicator18.TrappedTradersEventCount);
                Thread.Sleep(500);
                Assert.Single(web.Bodies("/d"));
                using (JsonDocument.Parse(Assert.Single(web.Bodies("/s")))) { }

                // Telegram's address is built from hidden strings with no setting, so its client is
                // pointed here through a base address; the message is the multi-line signal text.
                File.WriteAllText(telegram, "{\"IP\":\"123abc\",\"Ip\":\"42\"}");
                TestHost.Set(typeof(Indicator18), "telegramHttp", new HttpClient { BaseAddress = new Uri(web.Url) });
                h.Indicator.Settings = new[] { new SettingItem("Enable Telegram signal alerts", true) };
                var rule = new Contracts.RuleEvaluation { RuleType = Contracts.RuleId.L1, EntryPrice = 100, StopPrice = 99.5, Target1 = 101, Target2 = 102 };
                TestHost.Call(h.Indicator, "SendTelegramSignalAlert", rule, "ES");
                string path = "/" + Resources.TextResources.BCw() + "123abc" + Resources.TextResources.BCX();
                Assert.True(SpinWait.SpinUntil(() => web.Bodies(path).Length > 0, 5000));
                using var doc = JsonDocument.Parse(web.Bodies(path)[0]);
                Assert.Contains(doc.RootElement.EnumerateObject(), p => p.Value.GetString().Contains("\n"));
            }
            finally
            {
                TestHost.Set(typeof(Indicator18), "telegramHttp", telegramHttp);
                File.Delete(hub);
                File.Delete(telegram);
            }
        }
    }
}
