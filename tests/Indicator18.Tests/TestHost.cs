using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using LicenseServerStandIn;
using TradingPlatform.BusinessLayer;
using TradingPlatform.BusinessLayer.Chart;

// The indicator keeps static state and the licence address is a process-wide setting, so test
// classes run one after another.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Indicator18.Tests
{

    // Does the platform's part for a test: a symbol with one-minute bars, its history, a chart,
    // the refusing licence stand-in, and Indicator18 started on them.
    internal sealed class TestHost : IDisposable
    {
        public readonly RefusingLicenseServer Licence = new RefusingLicenseServer();
        public readonly Symbol Symbol;
        public readonly HistoricalData History;
        public readonly ChartView Chart = new ChartView(900, 500);
        public readonly Indicator18 Indicator = new Indicator18();
        public DateTime Next;

        public TestHost(int bars = 60, string symbol = "ES")
        {
            Symbol = new Symbol(symbol, 0.25);
            Environment.SetEnvironmentVariable("INDICATOR18_LICENSE_URL", Licence.Url);
            var t = new DateTime(2026, 12, 14, 14, 30, 0, DateTimeKind.Utc);
            double p = 6000;
            for (int i = 0; i < bars; i++, t = t.AddMinutes(1))
            {
                double c = p + (i % 7 < 3 ? 0.75 : -0.5);
                Symbol.Bars.Add(new HistoryItemBar(t, t.AddMinutes(1), p, Math.Max(p, c) + 0.5, Math.Min(p, c) - 0.5, c, 500 + 37 * (i % 11)));
                p = c;
            }
            Next = t;
            History = Symbol.GetHistory(Period.MIN1, Symbol.Bars[0].TimeLeft);
            Chart.TickSize = Symbol.TickSize;
            Chart.HistoricalData = History;
            Indicator.Start(Symbol, History, Chart);
        }

        // A trade at the next second, through the symbol's event as the platform raises it.
        public void Trade(double price, double size, bool buy)
        {
            Next = Next.AddSeconds(1);
            Symbol.PushLast(new Last(Next, price, size, buy ? AggressorFlag.Buy : AggressorFlag.Sell));
        }

        public Bitmap Paint()
        {
            var bmp = new Bitmap(Chart.MainWindow.ClientRectangle.Width, Chart.MainWindow.ClientRectangle.Height);
            using (var g = Graphics.FromImage(bmp)) Chart.Paint(g);
            return bmp;
        }

        // Lets the licence gate pass, for a test only: a gate whose options bypass licensing.
        public void PassLicenceGate() =>
            Set(Indicator, "_licenseGate", new App.Licensing.LicenseManager(new App.Licensing.LicenseOptions { BypassLicensing = true }));

        // Lets the build's tier hold these modules until the host is disposed, for a test only.
        public void AllowModules(params Trading.ComponentRegistry.ComponentRule[] modules)
        {
            var rules = Get<Dictionary<Trading.SuiteTier, HashSet<Trading.ComponentRegistry.ComponentRule>>>(typeof(Trading.ComponentRegistry), "_rules")[Trading.SuiteTier.Pro];
            foreach (var m in modules) if (rules.Add(m)) _allowed.Add(m);
        }
        private readonly List<Trading.ComponentRegistry.ComponentRule> _allowed = new List<Trading.ComponentRegistry.ComponentRule>();

        public void Dispose()
        {
            if (_allowed.Count > 0)
                Get<Dictionary<Trading.SuiteTier, HashSet<Trading.ComponentRegistry.ComponentRule>>>(typeof(Trading.ComponentRegistry), "_rules")[Trading.SuiteTier.Pro].ExceptWith(_allowed);
            Indicator.Dispose();
            Licence.Dispose();
        }

        public static T Get<T>(object target, string field) =>
            (T)(target as Type ?? target.GetType()).GetField(field, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).GetValue(target);

        // A type as the target sets a static field.
        public static void Set(object target, string field, object value) =>
            (target as Type ?? target.GetType()).GetField(field, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                .SetValue(target is Type ? null : target, value);

        public static object Call(object target, string method, params object[] args) =>

            target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).Invoke(target, args);
    }
}
