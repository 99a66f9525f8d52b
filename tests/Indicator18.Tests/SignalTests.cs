using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Indicator18.Tests
{
    public class SignalTests
    {
        static void Sec(System.Text.StringBuilder log, string name, Action a)
        {
            log.AppendLine("== " + name);
            try { a(); } catch (Exception ex) { log.AppendLine(ex.ToString()); }
        }

        [Fact]
        public void Probe()
        {
            var log = new System.Text.StringBuilder();
            using var host = new TestHost(200);
            var ind = host.Indicator;
            Sec(log, "settings", () =>
            {
                var items = ind.Settings;
                log.AppendLine($"count={items.Count} visible={items.Count(i => i.Visible)} rel={items.Count(i => i.Relation != null)} desc={items.Count(i => i.Description != null)} sep={items.Count(i => i.SeparatorGroup != null)}");
            });
            Sec(log, "runtime", () =>
            {
                var rt = TestHost.Call(ind, "ResolveRuntimeSettings");
                foreach (var f in rt.GetType().GetFields().Take(12)) log.Append(f.Name + "=" + f.GetValue(rt) + " ");
                log.AppendLine();
            });
            Sec(log, "plan", () =>
            {
                var desk = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Desktop", "cs_exp", "data_dev_ideas");
                ind.EnableBacktestCsvAutoExport = true; ind.BacktestExportTriggeredTradeLog = true; ind.BacktestExportFlushBars = 1;
                for (int i = 0; i < 3; i++) { host.Trade(6010 + i, 5, true); host.Next = host.Next.AddSeconds(70); host.Trade(6010 + i, 5, false); }
                var eng = TestHost.Get<Trading.StrategyContext>(ind, "signalEngine");
                log.AppendLine($"count={ind.Count} hlk={eng.hlk} orders={eng.OrdersById.Count}");
                log.AppendLine("desk exists " + Directory.Exists(desk) + " " + (Directory.Exists(desk) ? string.Join(",", Directory.GetFiles(desk).Select(Path.GetFileName)) : ""));
            });
            Sec(log, "export", () =>
            {
                log.AppendLine("path " + TestHost.Call(ind, "ResolveBacktestAutoExportPath"));
                var rows = Indicator18.TestEvaluateBacktestRulesForCurrent(ind, false, false);
                log.AppendLine("rows " + rows.Count + " " + string.Join(",", rows.Select(r => r.Rule + ":" + r.RuleTable + ":" + r.FinalTrigger)));
                var hist = (System.Collections.Generic.IReadOnlyList<Contracts.RuleEvaluation>)TestHost.Call(ind, "EvaluateBacktestAllRulesForHistory", 50, false);
                log.AppendLine("hist " + hist.Count + " tables " + string.Join(",", hist.Select(r => r.RuleTable).Distinct()));
                TestHost.Call(ind, "ProcessBacktestAutoExportForClosedBar", 100000);
                TestHost.Call(ind, "FlushBacktestAutoExportRows");
            });
            Sec(log, "mtf", () =>
            {
                var mtf = TestHost.Get<object>(ind, "mtfController");
                var ctx = TestHost.Get<object>(mtf, "context");
                var frames = TestHost.Get<object>(ctx, "Frames");
                foreach (var fn in new[] { "Primary", "Secondary", "Tertiary" })
                {
                    var fr = TestHost.Get<object>(frames, fn);
                    log.Append(fn + ": ");
                    foreach (var f in fr.GetType().GetFields()) { var v = f.GetValue(fr); log.Append(f.Name + "=" + (v is System.Collections.ICollection c ? "n" + c.Count : v is TradingPlatform.BusinessLayer.HistoricalData h ? "hd" + h.Count : v) + " "); }
                    log.AppendLine();
                }
                log.AppendLine("level " + TestHost.Get<object>(frames, "Level"));
                var pe = TestHost.Get<object>(ind, "previewEngine");
                log.AppendLine("preview order " + (TestHost.Get<object>(pe, "Order") != null));
                var comp = TestHost.Get<object>(ind, "compositeEngine");
                foreach (var f in comp.GetType().GetFields(System.Reflection.BindingFlags.Public|System.Reflection.BindingFlags.NonPublic|System.Reflection.BindingFlags.Instance).Take(30)) { var v = f.GetValue(comp); log.Append(f.Name + "=" + (v is System.Collections.ICollection c ? "n" + c.Count : v) + " "); }
                log.AppendLine();
                var oh = TestHost.Get<object>(ind, "runtimeEngine");
                foreach (var f in oh.GetType().GetFields(System.Reflection.BindingFlags.Public|System.Reflection.BindingFlags.NonPublic|System.Reflection.BindingFlags.Instance).Take(30)) { var v = f.GetValue(oh); log.Append(f.Name + "=" + (v is System.Collections.ICollection c ? "n" + c.Count : v) + " "); }
                log.AppendLine();
            });
            Sec(log, "plan2", () =>
            {
                var args = new object[] { null };
                bool ok = (bool)typeof(Indicator18).GetMethod("TryBuildPrimaryBarCursor", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(ind, args);
                var plan = TestHost.Call(ind, "BuildRuntimeUpdatePlan", args[0]);
                foreach (var f in plan.GetType().GetFields()) log.Append(f.Name + "=" + f.GetValue(plan) + " ");
                log.AppendLine();
                var st = plan.GetType().GetField("State").GetValue(plan);
                foreach (var n in new[] { "LiveBarMode", "PreviewEvents", "PreviewStructure", "PreviewAlways", "UseMtf", "CompositeEveryTick", "gxw" }) { var f = st.GetType().GetField(n) ; var pr = st.GetType().GetProperty(n); log.Append(n + "=" + (f != null ? f.GetValue(st) : pr?.GetValue(st)) + " "); }
                log.AppendLine("module L5 " + ind.IsModuleActive(true, Trading.ComponentRegistry.ComponentRule.Level5));
                var cc = TestHost.Get<object>(ind, "compositeController");
                cc.GetType().GetMethod("Update").Invoke(cc, new[] { st });
                var comp = TestHost.Get<object>(ind, "compositeEngine");
                foreach (var f in comp.GetType().GetFields(System.Reflection.BindingFlags.Public|System.Reflection.BindingFlags.NonPublic|System.Reflection.BindingFlags.Instance).Take(6)) { var v = f.GetValue(comp); log.Append(f.Name + "=" + (v is System.Collections.ICollection c ? "n" + c.Count : v) + " "); }
                log.AppendLine();
            });
            Sec(log, "flux", () =>
            {
                var dir = Path.Combine(Path.GetTempPath(), "i18flux" + Guid.NewGuid().ToString("N"));
                Environment.SetEnvironmentVariable("r", dir);
                ind.FluxEngineEnabled = true; ind.FluxJsonConfigEnabled = true;
                log.AppendLine("L9 " + ind.IsModuleActive(true, Trading.ComponentRegistry.ComponentRule.Level9));
                host.Next = host.Next.AddSeconds(61); host.Trade(6030, 50, true); host.Trade(6030.25, 40, true);
                host.Next = host.Next.AddSeconds(61); host.Trade(6031, 50, false);
                log.AppendLine("files " + (Directory.Exists(dir) ? string.Join(",", Directory.GetFiles(dir, "*", SearchOption.AllDirectories)) : "none"));
                log.AppendLine("status " + Indicator18.FluxJsonStatus);
                var fires = TestHost.Get<System.Collections.IList>(ind, "_fluxFires");
                log.AppendLine("fires " + fires.Count);
                foreach (var f in fires) log.AppendLine("  " + f.GetType().GetField("Message").GetValue(f) + " " + f.GetType().GetField("Outcome").GetValue(f) + " " + f.GetType().GetField("Time").GetValue(f));
                var pats = (System.Collections.IList)TestHost.Call(ind, "BuildFluxPresets");
                log.AppendLine("patterns " + pats.Count);
            });
            Sec(log, "visuals", () =>
            {
                var eng = TestHost.Get<Trading.StrategyContext>(ind, "signalEngine");
                log.AppendLine("signals gpb!=0: " + eng.OrdersById.Values.Count(s => s.gpb != 0) + " open=" + eng.OpenOrders.Count + " closed=" + eng.ClosedOrders.Count);
                var re = TestHost.Get<object>(ind, "renderEngine");
                var snap = re.GetType().GetMethod("BuildPanel").Invoke(re, new object[] { true });
                var sigs = (System.Collections.ICollection)snap.GetType().GetProperty("Signals").GetValue(snap);
                log.AppendLine("render signals " + sigs.Count);
                foreach (var s in eng.OrdersById.Values.Skip(100).Take(6)) log.AppendLine($"  gok={s.gok} gpb={s.gpb} gos={s.gos} goy={s.goy} gox={s.gox} Str={s.Strength} fail={s.IsFailure} lbl={s.ShowLabel} price={s.Price} dir={s.Direction} hasLine={s.HasLine} cat={s.Category}");
                log.AppendLine("strength dist " + string.Join(",", eng.OrdersById.Values.GroupBy(s => s.goy).Select(g => g.Key + ":" + g.Count())));
                foreach (var m in new[] { "DrawAmbientTemperature", "DrawVisibleSignals", "DrawTradeHistory", "DrawSignalDecisionTags" })
                {
                    using var bmp = new System.Drawing.Bitmap(900, 500);
                    using (var g = System.Drawing.Graphics.FromImage(bmp)) { g.Clear(System.Drawing.Color.Black); try { TestHost.Call(ind, m, g, host.Chart.MainWindow, snap); } catch (Exception ex) { log.AppendLine(m + " threw " + ex.InnerException); } }
                    int n = 0; for (int x = 0; x < 900; x += 3) for (int y = 0; y < 500; y += 3) if (bmp.GetPixel(x, y).ToArgb() != System.Drawing.Color.Black.ToArgb()) n++;
                    log.AppendLine(m + " px=" + n);
                }
                foreach (var m in new[] { "DrawBacktestTradeExits", "DrawSwingVaOverlay" })
                {
                    using var bmp = new System.Drawing.Bitmap(900, 500);
                    using (var g = System.Drawing.Graphics.FromImage(bmp)) { g.Clear(System.Drawing.Color.Black); try { TestHost.Call(ind, m, g, host.Chart.MainWindow); } catch (Exception ex) { log.AppendLine(m + " threw " + ex.InnerException); } }
                    int n = 0; for (int x = 0; x < 900; x += 3) for (int y = 0; y < 500; y += 3) if (bmp.GetPixel(x, y).ToArgb() != System.Drawing.Color.Black.ToArgb()) n++;
                    log.AppendLine(m + " px=" + n);
                }
            });
            Sec(log, "trend", () =>
            {
                double px = 6020;
                for (int i = 0; i < 40; i++) { host.Next = host.Next.AddSeconds(59); px += (i % 4 == 3 ? -0.5 : 1.25); host.Trade(px, 20 + 10 * i, true); host.Trade(px - 0.25, 5, false); }
                var hist = Indicator18.TestEvaluateBacktestRulesForHistory(ind, 60, false);
                foreach (var r in hist.Where(r => r.Rule == Contracts.RuleId.L2).Skip(40)) { var f = r.Context; log.AppendLine($"{r.Rule} cs={r.ConstraintsScore:F2} thr={r.EligibleThreshold}/{r.TriggerThreshold} trg={r.Triggered} C={f.Close} P={f.Poc} tfp={f.TicksFromPoc} av={f.PriceAboveAvwap} hh={f.HigherHighAfterLowerHighs} bb={f.BollingerBandExpanding} ic={f.InitiativeCandleDetected} sw={f.BookSweepBullish} {r.Reason} {r.DecisionSource} {r.ThresholdProfile}"); }
            });
            File.WriteAllText("/tmp/sig/probe.txt", log.ToString());
        }
    }
}
