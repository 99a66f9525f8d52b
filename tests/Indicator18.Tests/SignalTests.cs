using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Indicator18.Tests
{
    public class SignalTests
    {
        [Fact]
        public void Probe()
        {
            var log = new System.Text.StringBuilder();
            try
            {
                using var host = new TestHost(200);
                var ind = host.Indicator;
                var eng = TestHost.Get<Trading.StrategyContext>(ind, "signalEngine");
                log.AppendLine($"hlk={eng.hlk} orders={eng.OrdersById.Count}");
                var hist = Indicator18.TestEvaluateBacktestRulesForHistory(ind, 500, false);
                log.AppendLine($"hist={hist.Count} elig={hist.Count(r => r.Eligible)} trig={hist.Count(r => r.Triggered)}");
                foreach (var g in hist.GroupBy(r => r.Rule + "/" + r.Eligible + "/" + r.Triggered)) log.AppendLine(g.Key + " " + g.Count());
                foreach (var r in hist.Take(5)) log.AppendLine(r.Summary + " | " + r.ConstraintsSummary + " ts=" + r.TriggerScore + " cs=" + r.ConstraintsScore);
            }
            catch (Exception ex) { log.AppendLine(ex.ToString()); }
            File.WriteAllText("/tmp/sig/probe.txt", log.ToString());
        }
    }
}
