/*
 * Places and removes price-marker line drawings on the chart for a DOM overlay, and builds
 * per-order (MBO) depth snapshots for it. For marks, a render-thread caller uses DomMarkRequest,
 * which hands the work to the host UI thread through QtUiPost. DomMarkApplyOnUi then creates or
 * removes line drawings through cached reflection, records failures in _domMarkFail, sets
 * _domMarkForce and asks the chart to redraw. Drawing-collection events are hooked only for
 * diagnostic logging. For MBO, DomMboPoll lets one caller in at a time and runs at most every 250
 * ms. It reads price-aggregated depth with per-order detail and packs each window bin's order
 * sizes and ages into an MboSnapshot, which DomMboPublished exposes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Reflection;
using System.Threading;
using TradingPlatform.BusinessLayer;
using TradingPlatform.BusinessLayer.Chart;
namespace Indicator18
{
    public sealed partial class Indicator18
    {
        // ---- switches ----
        [InputParameter("DOM order segments (MBO)", 1286)]
        public bool DomMboSegments = false;

        /// <summary>
        /// 0 selects the automatic count computed in DomMboPollCore; for example n=30 gives
        /// max(100, min(2000, 120)) = 120 levels, and n=10 gives 100.
        /// </summary>
        [InputParameter("DOM segment levels (0=auto)", 1289, 0, 2000, 1, 0)]
        public int DomMboLevels;

        /// <summary>
        /// Time of the last poll that passed the 250 ms throttle.
        /// </summary>
        private DateTime _domMboUtc;
        /// <summary>
        /// Only DomMboMedianAge uses it, and that runs inside DomMboPoll's gate, so one caller at a
        /// time reuses it.
        /// </summary>
        private float[] _domAgeScratch = new float[512]; // reusable sort buffer for the median age
        /// <summary>
        /// Exponentially smoothed median order age in seconds; stays 0 until some poll has at least
        /// 20 ages.
        /// </summary>
        private double _domAgeMed;
        /// <summary>
        /// _domMboGate is 0 or 1 and keeps DomMboPoll non-reentrant; the two counters count
        /// publications by window callers and by other callers.
        /// </summary>
        private int _domMboGate, _domMboPubW, _domMboPubC;
        /// <summary>
        /// Replaced as a whole on each successful poll and set to null while the switch is off, so
        /// readers never see a half-built snapshot.
        /// </summary>
        private MboSnapshot _domMboPub;
        /// <summary>
        /// True only while DomMarkApplyOnUi is inside drw.Remove, so the Removed handler can tag
        /// the event as our own.
        /// </summary>
        private bool _domMarkOurRemove;
        /// <summary>
        /// The one collection whose events are currently hooked; null when none.
        /// </summary>
        private TradingPlatform.BusinessLayer.Chart.IChartDrawingsCollection _domMarkSubCol;
        private static System.Type _domHLineType;
        /// <summary>
        /// Set before the assembly scan starts, so a scan that finds nothing is not repeated.
        /// </summary>
        private static bool _domHLineSearched;
        private static object _qtDisp;
        private static MethodInfo _qtDispBI;
        /// <summary>
        /// UTC ticks of the last dispatcher search; throttles the search to one every 2 s.
        /// </summary>
        private static long _qtDispSearchTicks;

        // Finds the first marked tick in [lo,hi) and returns its colour.
        internal static bool DomMarkAt(MarkSnapshot mk, long lo, long hi, out Color c)
        {
            c = Color.Empty;
            if (mk == null || mk.Ticks == null) return false;
            // Marks are checked in array order, so when several fall in range the lowest index
            // wins. For example, Ticks {100,105} with lo=104 and hi=110 returns the colour of 105.
            // If Colors is shorter than Ticks, the colour is Empty.
            for (int i = 0; i < mk.Ticks.Length; i++) if (mk.Ticks[i] >= lo && mk.Ticks[i] < hi) { c = i < mk.Colors.Length ? mk.Colors[i] : Color.Empty; return true; }
            return false;
        }

        // Render-thread entry: request a mark mutation for bins [lo,hi) on the host UI thread.
        // add=true adds a line at the grid price of lo; add=false removes lines whose first point lies on a grid price in [lo,hi).
        internal bool DomMarkRequest(long lo, long hi, bool add, Color col)
        {
            // An empty or inverted range, such as lo=hi=500, is rejected before anything is
            // posted.
            if (!(hi > lo)) return false;
            // The result only says whether the post was queued; the UI-side outcome is reported
            // through _domMarkFail and the log. Exceptions are swallowed inside the delegate so
            // they never reach the UI dispatcher.
            return QtUiPost(delegate { try { this.DomMarkApplyOnUi(lo, hi, add, col); } catch { } });
        }

        // Host-UI-thread body: adds or removes the mark lines, then forces a redraw.
        private void DomMarkApplyOnUi(long lo, long hi, bool add, Color col)
        {
            // Any exception records "uiEx"; on every path, success or failure, the finally sets
            // _domMarkForce and requests RedrawBuffer.
            try
            {
                IChart ch = this.CurrentChart;
                Symbol sym = this.Symbol;
                // If reading the tick size fails, tk stays 0, which takes the bail-out on the next
                // line.
                double tk = 0; try { tk = sym != null ? sym.TickSize : 0; } catch { }
                var drw = ch != null ? ch.Drawings : null;
                if (drw == null || sym == null || tk <= 0) { Interlocked.Exchange(ref _domMarkFail, "noChart"); DomMarkLog("DomMarkApplyOnUi FAIL " + (add ? "ADD" : "REM") + " lo=" + lo + " chNull=" + (ch != null) + " drwNull=" + (drw != null) + " symNull=" + (sym != null) + " tk=" + tk); return; }

                if (add)
                {
                    // Uses the type found by the one-time assembly scan; null when no
                    // horizontal-line type exists.
                    IDrawing l = DomCreateHLine();
                    if (l == null) { Interlocked.Exchange(ref _domMarkFail, "noHLineType"); DomMarkLog("DomMarkApplyOnUi ADD createFAIL (no marker drawing type)"); return; }
                    try { l.GetType().GetProperty("Symbol")?.SetValue(l, sym); } catch { }
                    // lo is a tick index, so with lo=18000 and tk=0.25 the line sits at 4500.
                    double price = lo * tk;
                    DateTime now = DateTime.UtcNow;
                    l.SetPoint(0, now, price);

                    // Prefer a two-point segment when the drawing supports a second point.
                    int pts = 1;
                    // Reading point 1 checks whether the drawing has a second point; if it throws,
                    // pts stays 1. The second point sits one minute later at the same price, which
                    // keeps the segment flat.
                    try { l.GetPoint(1); l.SetPoint(1, now.AddMinutes(1), price); pts = 2; } catch { }
                    // MaxPointsCount is set to match the number of points actually placed.
                    try { DomMarkProp(l.GetType(), "MaxPointsCount", typeof(int))?.SetValue(l, pts); } catch { }
                    // An empty colour leaves the drawing's own default colour.
                    try { if (!col.IsEmpty) DomMarkProp(l.GetType(), "Color", typeof(Color))?.SetValue(l, col); } catch { }   // heatmap cell colour = the liquidity colour
                    bool bRT = false;
                    try
                    {
                        // IsRealtime is looked up as a public field, not a property; bRT only
                        // feeds the mode label in the log.
                        var pReal = DomMarkField(l.GetType(), "IsRealtime");
                        if (pReal != null && pReal.FieldType == typeof(bool)) { pReal.SetValue(l, true); bRT = true; }
                    }
                    catch { }
                    bool bCM = false;
                    try
                    {
                        // The setter may be non-public, so it is invoked through reflection; bCM
                        // confirms it took effect by reading CreationMode back.
                        var ms = DomMarkCreationSetter(l.GetType());
                        if (ms != null)
                        {
                            ms.Invoke(l, new object[] { DrawingCreationMode.Segment });
                            bCM = l.CreationMode == DrawingCreationMode.Segment;
                        }
                    }
                    catch { }
                    drw.Add(l);                                                  // plain IChartDrawingsCollection.Add

                    // Membership probe: does the collection now enumerate our instance (reference or Id match)?
                    bool bIn = false; string aid = null;
                    // The Id is read so the probe below can also match a different object with the
                    // same Id.
                    try { aid = l.Id; } catch { }
                    // If GetAll throws, the drawing counts as present, so no mismatch is flagged;
                    // a mismatch only sets _domMarkFail and leaves the drawing added.
                    try
                    {
                        var all = drw.GetAll(sym);
                        if (all != null) foreach (IDrawing dd in all) { if (dd == null) continue; if (dd == l) { bIn = true; break; } string did = null; try { did = dd.Id; } catch { } if (!string.IsNullOrEmpty(aid) && did == aid) { bIn = true; break; } }
                    }
                    catch { bIn = true; }
                    if (!bIn) Interlocked.Exchange(ref _domMarkFail, "membership_mismatch");
                    DomMarkLog("DomMarkApplyOnUi ADD price=" + price.ToString(System.Globalization.CultureInfo.InvariantCulture) + " Contains=" + bIn + " id=" + aid + " mode=" + (bRT ? "HLine" : "PLAIN") + (bCM ? "(CM=Segment)" : "(CM set FAIL)"));
                }
                else
                {
                    List<IDrawing> all = null;
                    try { all = drw.GetAll(sym); } catch { }
                    int rem = 0;
                    if (all != null)
                    {
                        // Iterates over a copy so removing drawings does not disturb the
                        // enumeration.
                        foreach (var l in all.ToArray())
                        {
                            try
                            {
                                // Only horizontal and trend lines are candidates, and matching
                                // uses price alone, so any such line in range is removed whoever
                                // drew it.
                                if (l == null || (l.Type != DrawingType.HorizontalLine && l.Type != DrawingType.TrendLine)) continue;
                                // match by the first point's price on the tick grid
                                long ti = (long)Math.Round(l.GetPoint(0).Item2 / tk);
                                // The flag is raised around Remove so a Removed event during the
                                // call is logged as our own; finally clears it even if Remove
                                // throws.
                                if (ti >= lo && ti < hi) { _domMarkOurRemove = true; try { drw.Remove(l); } finally { _domMarkOurRemove = false; } rem++; }
                            }
                            catch { }
                        }
                    }
                    if (rem == 0) Interlocked.Exchange(ref _domMarkFail, "noneFound");
                    DomMarkLog("DomMarkApplyOnUi REM price=" + (lo * tk).ToString(System.Globalization.CultureInfo.InvariantCulture) + " removed=" + rem);
                }
            }
            catch (System.Exception exUi) { Interlocked.Exchange(ref _domMarkFail, "uiEx"); DomMarkLog("DomMarkApplyOnUi EX " + (add ? "ADD" : "REM") + " lo=" + lo + " " + exUi.GetType().Name + ": " + exUi.Message); }
            finally { _domMarkForce = true; try { this.CurrentChart?.RedrawBuffer(); } catch { } }
        }

        // Cached reflection lookup of a public instance property with an exact return type and no index parameters.
        private static System.Reflection.PropertyInfo DomMarkProp(System.Type t, string name, System.Type ret)
        {
            // The cache key is the full type name plus the member name, and null results are
            // cached too, so a failed lookup is not retried. Because the return type must match
            // exactly, a property of another type under that name yields null.
            if (t == null) return null;
            string key = t.FullName + "|" + name; System.Reflection.PropertyInfo p;
            lock (_domMarkProps)
            {
                if (_domMarkProps.TryGetValue(key, out p)) return p;
                System.Reflection.PropertyInfo f = null;
                // Passing EmptyTypes as the index types excludes indexers.
                try { f = t.GetProperty(name, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance, null, ret, System.Type.EmptyTypes, null); } catch { }
                _domMarkProps[key] = f;
                return f;
            }
        }

        // Cached setter of the CreationMode property as declared on its declaring type (non-public allowed); null when missing.
        private static System.Reflection.MethodInfo DomMarkCreationSetter(System.Type t)
        {
            // This cache is keyed by the Type object itself rather than by name.
            if (t == null) return null;
            lock (_domMarkCmSetters)
            {
                System.Reflection.MethodInfo m; if (_domMarkCmSetters.TryGetValue(t, out m)) return m;
                System.Reflection.MethodInfo f = null;
                // The property is first found publicly to learn its declaring type, then looked up
                // again there with DeclaredOnly and NonPublic. A private or protected setter
                // declared on a base type is not exposed through the derived type's view, so
                // GetSetMethod(true) needs the declaring type.
                try { var p = t.GetProperty("CreationMode", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance); var dp = p != null ? p.DeclaringType?.GetProperty("CreationMode", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly) : (System.Reflection.PropertyInfo)null; f = dp != null ? dp.GetSetMethod(true) : (System.Reflection.MethodInfo)null; } catch { }
                _domMarkCmSetters[t] = f;
                return f;
            }
        }

        // Cached public instance field lookup by type and name.
        private static System.Reflection.FieldInfo DomMarkField(System.Type t, string name)
        {
            // Same caching pattern as DomMarkProp, including cached nulls, but for public instance
            // fields.
            if (t == null) return null;
            string key = t.FullName + "|" + name; System.Reflection.FieldInfo g;
            lock (_domMarkFields)
            {
                if (_domMarkFields.TryGetValue(key, out g)) return g;
                System.Reflection.FieldInfo f = null;
                try { f = t.GetField(name, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance); } catch { }
                _domMarkFields[key] = f;
                return f;
            }
        }

        // Reads the native line Color (ILineDrawing.Color, else the Color property).
        private static System.Drawing.Color DomMarkLineColor(IDrawing d)
        {
            try
            {
                // ILineDrawing is tried first, then the reflective Color property; if both fail or
                // the value is not a Color, the result is Color.Empty.
                var lin = d as ILineDrawing;
                if (lin != null) return lin.Color;
                var pc = DomMarkProp(d.GetType(), "Color", typeof(System.Drawing.Color));
                if (pc != null && pc.GetValue(d) is System.Drawing.Color) return (System.Drawing.Color)pc.GetValue(d);
            }
            catch { }
            return System.Drawing.Color.Empty;
        }

        // Subscribes to the drawings collection's Removed/Added/Moved events for diagnostics.
        private void DomMarkHook(TradingPlatform.BusinessLayer.Chart.IChartDrawingsCollection col)
        {
            // Hooking the same collection again does nothing; hooking a different one unhooks the
            // old one first, so at most one collection is subscribed.
            if (col == null || col == _domMarkSubCol) return;
            DomMarkUnhook();
            try
            {
                col.Removed += new System.Action<TradingPlatform.BusinessLayer.Chart.DrawingEventArgs>(DomMarkOnRemoved);
                col.Added += new System.Action<TradingPlatform.BusinessLayer.Chart.DrawingEventArgs>(DomMarkOnAdded);
                col.Moved += new System.Action<TradingPlatform.BusinessLayer.Chart.DrawingEventArgs>(DomMarkOnMoved);
                _domMarkSubCol = col;
                DomMarkLog("DomMarkHook subscribed Drawings.Removed+Added+Moved");
            }
            catch { }
        }

        internal void DomMarkUnhook()
        {
            // The field is cleared before unsubscribing, so a second call returns early. Removing
            // a new delegate instance works because delegate equality compares target and method.
            var col = _domMarkSubCol; _domMarkSubCol = null;
            if (col == null) return;
            try { col.Removed -= new System.Action<TradingPlatform.BusinessLayer.Chart.DrawingEventArgs>(DomMarkOnRemoved); col.Added -= new System.Action<TradingPlatform.BusinessLayer.Chart.DrawingEventArgs>(DomMarkOnAdded); col.Moved -= new System.Action<TradingPlatform.BusinessLayer.Chart.DrawingEventArgs>(DomMarkOnMoved); } catch { }
        }

        private void DomMarkOnMoved(TradingPlatform.BusinessLayer.Chart.DrawingEventArgs e)
        {
            try
            {
                var d2 = e != null ? e.Drawing : null;
                // A moved line only forces a repaint.
                if (d2 == null || (d2.Type != DrawingType.HorizontalLine && d2.Type != DrawingType.TrendLine)) return;   // only line drawings
                _domMarkForce = true;
            }
            catch { }
        }

        private static bool DomMarkSame(MarkSnapshot a, MarkSnapshot b)
        {
            // Two nulls compare equal and one null does not. Colours are compared by ARGB, so a
            // named colour and an unnamed colour with the same value count as the same.
            if (a == null || b == null) return a == b;
            if (a.Ticks.Length != b.Ticks.Length) return false;
            for (int i = 0; i < a.Ticks.Length; i++) if (a.Ticks[i] != b.Ticks[i] || a.Colors[i].ToArgb() != b.Colors[i].ToArgb()) return false;
            return true;
        }

        private void DomMarkOnRemoved(TradingPlatform.BusinessLayer.Chart.DrawingEventArgs e)
        {
            try
            {
                var d = e != null ? e.Drawing : null;
                if (d == null || (d.Type != DrawingType.HorizontalLine && d.Type != DrawingType.TrendLine)) return;   // only line drawings
                // Counts every line removal, our own and external ones alike.
                Interlocked.Increment(ref _domMarkRemEvts);
                bool own = _domMarkOurRemove;
                // External removals include a call stack, so the code that removed the line can be
                // traced.
                DomMarkLog("LineRemoved=" + DomMarkDesc(d) + (own ? " [OUR paired-remove]" : " [EXTERNAL] stack=" + DomMarkStack()));
            }
            catch { }
        }

        private void DomMarkOnAdded(TradingPlatform.BusinessLayer.Chart.DrawingEventArgs e)
        {
            try
            {
                var d = e != null ? e.Drawing : null;
                if (d == null || (d.Type != DrawingType.HorizontalLine && d.Type != DrawingType.TrendLine)) return;
                DomMarkLog("LineAdded=" + DomMarkDesc(d));
            }
            catch { }
        }

        private static string DomMarkDesc(IDrawing d)
        {
            // Each part is read under its own guard, so a part that cannot be read shows as "?"
            // and does not block the rest.
            var ci = CultureInfo.InvariantCulture; string p = "?", sym = "?", rt = "?", cm = "?", id = "?";
            try { var pt = d.GetPoint(0); p = pt.Item2.ToString(ci); } catch { }
            try { sym = (d.GetType().GetProperty("Symbol")?.GetValue(d) as Symbol)?.Name ?? "null"; } catch { }
            try { var pr = DomMarkProp(d.GetType(), "MaxPointsCount", typeof(int)); if (pr != null) rt = pr.GetValue(d).ToString(); } catch { }
            try { cm = d.CreationMode.ToString(); } catch { }
            id = "?"; try { id = d.Id; } catch { }
            return d.Type + " " + sym + " " + p + " IsRealtime=" + rt + " CreationMode=" + cm + " id=" + id;
        }

        // Current stack trace as one line, skipping mark frames; at most 16 frames.
        private static string DomMarkStack()
        {
            try
            {
                // Lines of Environment.StackTrace are trimmed. Frames containing the listed names
                // are skipped, the leading "at " is stripped, and frames are joined with " <- ",
                // innermost first.
                var frames = Environment.StackTrace.Split(new char[] { '\r', '\n' }, System.StringSplitOptions.RemoveEmptyEntries);
                var sb = new System.Text.StringBuilder(1024); int n = 0;
                foreach (var f0 in frames)
                {
                    string f = f0.Trim();
                    if (f.Contains("OvDOMMark") || f.Contains("HookCollEvents") || f.Contains("DomHook")) continue;
                    if (sb.Length > 0) sb.Append(" <- ");
                    sb.Append(f.StartsWith("at ") ? f.Substring(3) : f);
                    if (++n >= 16) break;
                }
                return sb.ToString();
            }
            catch { return "?"; }
        }

        // Appends a timestamped diagnostic line to the log file; serialized in-process by _domMarkLogLock.
        private static void DomMarkLog(string msg)
        {
            if (!s_domDiagSupport) return;   // diagnostic gate, off by default
            try
            {
                // Local time to the millisecond plus the managed thread id, so interleaved threads
                // can be told apart.
                string line = DateTime.Now.ToString("HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture) + " tid" + System.Threading.Thread.CurrentThread.ManagedThreadId + " " + msg;
                string dir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "VelnoLia");
                // The directory is created on each call, which is harmless when it already exists.
                // The lock only orders writers within this process, and any failure is swallowed
                // so logging never throws into its callers.
                lock (_domMarkLogLock) { System.IO.Directory.CreateDirectory(dir); Model.LogFileWriter.AppendLine(System.IO.Path.Combine(dir, "dommark_indicator.txt"), line + Environment.NewLine); }
            }
            catch { }
        }

        // Finds (once) a concrete drawing type with a default constructor that reports itself as a horizontal line, and creates an instance.
        private static TradingPlatform.BusinessLayer.Chart.IDrawing DomCreateHLine()
        {
            try
            {
                if (_domHLineType == null && !_domHLineSearched)
                {
                    _domHLineSearched = true;
                    foreach (var asmh in System.AppDomain.CurrentDomain.GetAssemblies())
                    {
                        if (asmh == null || asmh.IsDynamic) continue;   // GetTypes() throws NotSupported on dynamic assemblies - skip them
                        // When some types fail to load, the types that did load are still scanned;
                        // null entries are skipped below.
                        System.Type[] ts = null; try { ts = asmh.GetTypes(); } catch (ReflectionTypeLoadException rtle) { ts = rtle.Types; } catch { continue; }
                        if (ts == null) continue;
                        foreach (var ty in ts)
                        {
                            try
                            {
                                if (ty == null || ty.IsAbstract || ty.IsInterface) continue;
                                if (!typeof(TradingPlatform.BusinessLayer.Chart.IDrawing).IsAssignableFrom(ty)) continue;
                                if (ty.GetConstructor(System.Type.EmptyTypes) == null) continue;
                                // A candidate's Type can only be read from an instance, so each
                                // candidate's default constructor runs during the scan.
                                var inst = System.Activator.CreateInstance(ty) as TradingPlatform.BusinessLayer.Chart.IDrawing;
                                // The first match in assembly enumeration order wins.
                                if (inst != null && inst.Type == TradingPlatform.BusinessLayer.Chart.DrawingType.HorizontalLine) { _domHLineType = ty; break; }
                            }
                            catch { }
                        }
                        if (_domHLineType != null) break;
                    }
                }
                // Each call returns a new instance of the cached type.
                return _domHLineType != null ? System.Activator.CreateInstance(_domHLineType) as TradingPlatform.BusinessLayer.Chart.IDrawing : null;
            }
            catch { return null; }
        }

        // Posts an action to the host UI thread: the captured UI context first, else a dispatcher
        // resolved by reflection (searched at most every 2 s).
        internal static bool QtUiPost(System.Action a)
        {
            if (a == null) return false;
            var c = _domUiCtx;
            // The captured UI context is preferred; the route taken is recorded in _domMarkPath.
            if (c != null) { try { c.Post(delegate { a(); }, null); _domMarkPath = "uiCtx"; return true; } catch { } }
            try
            {
                long now = DateTime.UtcNow.Ticks;
                // 20,000,000 ticks of 100 ns is 2 s. After a failed search, calls within 2 s
                // return false without scanning again; once a dispatcher is found, no further
                // search happens.
                if (_qtDisp == null && now - _qtDispSearchTicks > 20000000)
                {
                    _qtDispSearchTicks = now;
                    foreach (var asmh in System.AppDomain.CurrentDomain.GetAssemblies())
                    {
                        if (asmh == null || asmh.IsDynamic) continue;
                        string an = null; try { an = asmh.GetName().Name; } catch { }
                        // Only the business-layer assembly is examined, and the loop stops after
                        // it whether or not resolution succeeded.
                        if (!string.Equals(an, "TradingPlatform.BusinessLayer", System.StringComparison.OrdinalIgnoreCase)) continue;
                        var ty = asmh.GetType("TradingPlatform.BusinessLayer.HamburgerMenu");
                        var inst = ty?.GetProperty("QtMarshal", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)?.GetValue(null);
                        var disp = inst?.GetType().GetProperty("Dispatcher")?.GetValue(inst);
                        // Requires a BeginInvoke overload taking (Delegate, object[]).
                        var bi = disp?.GetType().GetMethod("BeginInvoke", new Type[] { typeof(Delegate), typeof(object[]) });
                        if (disp != null && bi != null) { _qtDisp = disp; _qtDispBI = bi; }
                        break;
                    }
                }
                if (_qtDisp == null || _qtDispBI == null) { _domMarkPath = "resolveFail"; return false; }
                Action act = delegate { a(); };
                // The wrapper is an Action with no parameters, so it is passed an empty argument
                // array.
                _qtDispBI.Invoke(_qtDisp, new object[] { act, new object[0] });
                _domMarkPath = "qtDisp"; return true;
            }
            catch { _domMarkPath = "resolveFail"; return false; }
        }

        /// <summary>
        /// Null while the switch is off or before the first successful poll.
        /// </summary>
        internal MboSnapshot DomMboPublished { get => _domMboPub; }

        // ---------------- MBO level source ----------------
        // Non-reentrant entry; fromWin tells which caller published (counted separately).
        internal void DomMboPoll(long baseTk, int n, double tick, bool fromWin, DomSnapshot snap = null)
        {
            // A concurrent or reentrant call returns at once rather than waiting; the finally
            // reopens the gate.
            if (Interlocked.CompareExchange(ref _domMboGate, 1, 0) != 0) return;
            try { DomMboPollCore(baseTk, n, tick, fromWin, snap); }
            finally { Volatile.Write(ref _domMboGate, 0); }
        }

        private void DomMboPollCore(long baseTk, int n, double tick, bool fromWin, DomSnapshot snap)
        {
            // The snapshot is cleared before the throttle, so switching off takes effect on the
            // next call.
            if (!DomMboSegments) { _domMboPub = null; return; }   // switch OFF -> nothing published
            DateTime utc = DateTime.UtcNow;
            // The timestamp advances before the arguments are checked, so a call with bad
            // arguments still uses up the 250 ms slot.
            if ((utc - _domMboUtc).TotalMilliseconds < 250) return;  // ~4Hz
            _domMboUtc = utc;
            // long.MinValue in baseTk means there is no base tick.
            if (!(n > 0 && tick > 0 && baseTk != long.MinValue)) return;

            int levels = 0, orders = 0, aggr = 0;
            try
            {
                Symbol sym = this.Symbol;
                DepthOfMarket dom = sym != null ? sym.DepthOfMarket : null;
                if (dom == null) return;
                // levels requested: user value, or 0 => auto = max(100, min(2000, n*4))
                int req = Math.Max(0, this.DomMboLevels);
                int levelCount = req > 0 ? req : Math.Max(100, Math.Min(2000, n * 4));
                var gp = new GetLevel2ItemsParameters();
                // The depth is asked for per price level with per-order detail, non-cumulative,
                // and on the overlay's own tick size.
                gp.AggregateMethod = AggregateMethod.ByPriceLVL;
                gp.GetMBOItems = true;
                gp.CalculateCumulative = false;
                gp.CustomTickSize = tick;
                gp.LevelsCount = levelCount;
                DepthOfMarketAggregatedCollections col = dom.GetDepthOfMarketAggregatedCollections(gp);
                if (col == null) return;
                Level2Item[] bids = col.Bids, asks = col.Asks;
                // Bin b covers tick index baseTk+b, for b from 0 to n-1.
                MboSnapshot k = new MboSnapshot { firstT = baseTk, n = n, StampTicks = utc.Ticks, bsIdx = new int[n], bsCnt = new int[n], asIdx = new int[n], asCnt = new int[n] };
                // One newest quote time, taken across both sides, gives bid ages and ask ages the
                // same reference point.
                double topQt = DomMboMaxQuote(bids, DomMboMaxQuote(asks, double.MinValue));
                k.bSize = DomMboFill(bids, baseTk, n, tick, topQt, k.bsIdx, k.bsCnt, out k.bAgeH, out levels, out orders, out aggr);
                k.aSize = DomMboFill(asks, baseTk, n, tick, topQt, k.asIdx, k.asCnt, out k.aAgeH, out int lb, out int ob, out int ab);
                // Bid counts come through levels, orders and aggr; ask counts come through lb, ob
                // and ab; the totals add both sides.
                k.LevelCount = levels + lb; k.OrderCount = orders + ob; k.AggregateCount = aggr + ab; k.BidLevels = levels; k.AskLevels = lb;
                // slowly-smoothed median age = the age scale for the age->liquidity colour ramp
                double ageMed = DomMboMedianAge(k.bAgeH, k.aAgeH);
                // Exponential smoothing with weight 0.01, where the first valid sample seeds the
                // value; for example, 10 followed by a sample of 20 gives 10.1.
                if (ageMed > 0) _domAgeMed = _domAgeMed <= 0 ? ageMed : _domAgeMed * 0.99 + ageMed * 0.01;
                // When this poll has fewer than 20 ages, dwellMed is published as 0 even though
                // the smoothed scale is kept.
                k.dwellMed = ageMed > 0 ? (float)_domAgeMed : 0f;
                // Publication is a single reference assignment made after the snapshot is fully
                // built.
                _domMboPub = k;
                if (fromWin) _domMboPubW++; else _domMboPubC++;
            }
            catch { }
        }

        // median of the per-order ages of this poll;
        // returns 0 below 20 samples (callers then keep the existing scale).
        private double DomMboMedianAge(float[] a, float[] b)
        {
            // If both sides together hold fewer than 20 ages, the result is 0.
            int n = (a != null ? a.Length : 0) + (b != null ? b.Length : 0);
            if (n < 20) return 0;
            // The buffer only grows, to at least 512 entries, and is reused by later polls.
            if (_domAgeScratch.Length < n) _domAgeScratch = new float[Math.Max(n, 512)];
            var s = _domAgeScratch; int t = 0;
            if (a != null) for (int i = 0; i < a.Length; i++) s[t++] = a[i];
            if (b != null) for (int i = 0; i < b.Length; i++) s[t++] = b[i];
            // Only the first t entries are sorted, and the upper median is taken: with t=20 it
            // returns s[10], the 11th smallest.
            Array.Sort(s, 0, t); return s[t / 2];
        }
        // an item whose Id is not an order id is an aggregate level item
        private static bool DomMboIsAggr(Level2Item it) { string id = null; try { id = it.Id; } catch { } return !OvDepthIsOrderId(id, out _); }
        private static double DomMboMaxQuote(Level2Item[] items, double seed)
        {
            // A null side returns the seed unchanged. Quote times are converted to seconds, and
            // the asks result seeds the bids scan. The value stays double.MinValue when neither
            // side has detailed items.
            double m = seed; if (items == null) return m;
            foreach (var it in items)
            {
                var d = it.DetailedLevels; if (d == null) continue;
                foreach (var o in d) { try { double q = o.QuoteTime.Ticks / 1e7; if (q > m) m = q; } catch { } }
            }
            return m;
        }
        // Two passes over one side: (1) per-level order counts from the detailed levels, (2) fill of the
        // packed size array. Returns the size array; age[] is seconds behind the top quote time (>= 0).
        private static double[] DomMboFill(Level2Item[] items, long baseTk, int n, double tick, double topQt, int[] off, int[] cnt, out float[] age, out int levels, out int orders, out int aggr)
        {
            // The outputs are reset first, so empty input yields empty arrays and zero counts.
            levels = 0; orders = 0; aggr = 0; age = new float[0];
            if (items == null || items.Length == 0) return new double[0];
            int total = 0;
            for (int i = 0; i < items.Length; i++)
            {
                var ds = items[i].DetailedLevels; if (ds == null || ds.Length == 0) continue;
                // The price is rounded to a tick index and the base is subtracted; for example
                // 4500.25 at tick 0.25 is 18001, and with baseTk 18000 that gives b=1. Levels
                // outside the window are skipped, and their aggregates are not counted.
                int b = (int)(Math.Round(items[i].Price / tick) - baseTk);
                if (b < 0 || b >= n) continue;
                int c = 0; for (int j = 0; j < ds.Length; j++) { if (DomMboIsAggr(ds[j])) aggr++; else c++; }
                if (c <= 0) continue; cnt[b] = c; total += c; levels++;
            }
            var sz = new double[total]; age = new float[total]; int acc = 0;
            // Prefix sum of the counts: off[b] is where bin b starts in the packed arrays. For
            // example, cnt {2,0,3} gives off {0,2,2}.
            for (int b = 0; b < n; b++) { off[b] = acc; acc += cnt[b]; }
            for (int i = 0; i < items.Length; i++)
            {
                var ds = items[i].DetailedLevels; if (ds == null || ds.Length == 0) continue;
                int b = (int)(Math.Round(items[i].Price / tick) - baseTk);
                if (b < 0 || b >= n) continue;
                int s = off[b], m = 0;
                // The loop stops at cnt[b] and at total, so writes stay inside the packed arrays.
                for (int j = 0; j < ds.Length && m < cnt[b] && s + m < total; j++)
                {
                    if (DomMboIsAggr(ds[j])) continue;
                    sz[s + m] = ds[j].Size;
                    double q = 0;
                    try { q = ds[j].QuoteTime.Ticks / 1e7; } catch { }
                    // Age is topQt minus the quote time, floored at 0; for example 1000.5 − 998.0
                    // = 2.5 s. It is 0 when there is no top quote time or this quote time is
                    // missing.
                    age[s + m] = topQt > double.MinValue && q > 0 ? (float)Math.Max(0, topQt - q) : 0f;
                    m++; orders++;
                }
            }
            return sz;
        }
    }
}
