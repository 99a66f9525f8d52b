/*
 * Builds and caches session volume aggregates, publishes order-book snapshots, and keeps a short
 * time-and-sales tape. DomSvaRead scans loaded history bars into a PriceRange with totals and
 * per-tick buckets. Finished sessions are handed to DomSvaDiskOffer, which writes them on a
 * background thread into one tab-separated file per symbol and tick size. DomSvaDiskGet loads that
 * file once per key on a background thread, and DomSvaDiskRead rebuilds ranges from the cached
 * records. The disk cache is shared across instances under s_svaDiskLock. The book snapshot and
 * the tape ring are guarded by _domLock and rebuilt at most about every 33 ms.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using TradingPlatform.BusinessLayer;
using TextResources = Resources.TextResources;

namespace Indicator18
{
    public sealed partial class Indicator18 : Indicator, IVolumeAnalysisIndicator, Contracts.IIndicatorHost
    {
        /// <summary>
        /// Checked only in DomPublishIfDirty: when true, the add/pull totals get a first baseline
        /// reset and the optional periodic reset set below.
        /// </summary>
        [InputParameter("DOM ±s column: since attach", 1304)]
        public bool DomDelCumulative;

        /// <summary>
        /// Seconds between automatic add/pull resets in cumulative mode; DomPublishIfDirty clamps
        /// it again to 0..3600, and 0 means no periodic reset.
        /// </summary>
        [InputParameter("DOM ± auto reset (sec, 0=off)", 1367, 0, 3600, 5, 0)]
        public int DomDelCumResetSec;

        /// <summary>
        /// Read through DomVaPct, which clamps it to 1..100 before it reaches the value-area code.
        /// </summary>
        [InputParameter("Session levels: value area (%)", 1193, 1, 100, 1, 0)]
        public int SessionLevelsVaPct;

        // takes over the parked history pass when it matches the requested window
        private static DomSvaState DomSvaTakeParked(string sym, double tick, long openTk, long needFromTk, Indicator18 taker)
        {
            DomSvaState s;
            lock (s_svaParkLock)
            {
                s = s_svaPark;
                // The parked state is refused if it failed (3), if it is marked ready (2) but has
                // no history, if the symbol, tick, or session open differ, or if its history
                // starts later than the caller needs.
                if (s == null || s.state == 3 || (s.state == 2 && s.hd == null) ||
                    !DomSvaSame(s, sym, tick) || s.openTk != openTk || s.fromTk > needFromTk)
                    return null;
                // Ownership moves to the taker and the park slot is emptied inside the lock, so
                // only one caller can take a parked state.
                s.owner = taker;
                s_svaPark = null;
                // The park timer is no longer needed once the state is taken; errors from
                // disposing it are ignored.
                try { s_svaParkTimer?.Dispose(); } catch { }
                s_svaParkTimer = null;
            }
            return s;
        }

        private bool DomSvaFailed(string sym, double tick)
        {
            lock (_domSvaLock)
            {
                var s = _domSva;
                // State 3 marks a failed history pass for this symbol and tick.
                return DomSvaSame(s, sym, tick) && s.state == 3;
            }
        }

        private int DomSvaGen(string sym, double tick)    // -1 = not owned
        {
            lock (_domSvaLock)
            {
                var s = _domSva;
                // The epoch is returned only for a ready (state 2) pass on the same symbol and
                // tick, so callers can compare it later to spot a replaced history.
                return DomSvaSame(s, sym, tick) && s.state == 2 ? s.epoch : -1;
            }
        }

        // aggregate over [fromTk,toTk); bucket map only when wantVol; null if the history is unavailable or changed
        private static PriceRange DomSvaRead(DomSvaState s, long fromTk, long toTk, long ibEndTk, bool wantVol)
        {
            var src = s?.hd;
            if (src == null) return null;
            double tk = s.tick;
            var r = new PriceRange { Buckets = wantVol ? new Dictionary<long, double[]>(256) : null };
            try
            {
                int n = src.Count;
                // Bars are read in index order, and the loop breaks at the first bar at or past
                // toTk, so it relies on the history being sorted by time.
                for (int i = 0; i < n; i++)
                {
                    if (!(src[i, SeekOriginHistory.Begin] is HistoryItemBar bi)) continue;
                    long t = bi.TimeLeft.Ticks;
                    if (t < fromTk) continue;
                    if (t >= toTk) break;
                    var vad = bi.VolumeAnalysisData;
                    // Bars without volume-analysis price levels add nothing, not even to the price
                    // extremes.
                    if (vad == null || vad.PriceLevels == null || vad.PriceLevels.Count == 0) continue;
                    if (double.IsNaN(r.Open)) r.Open = bi.Open;
                    if (bi.High > r.High) r.High = bi.High;
                    if (bi.Low < r.Low) r.Low = bi.Low;
                    // Bars that open before ibEndTk also widen the initial-balance high and low.
                    if (t < ibEndTk)
                    {
                        if (bi.High > r.IbHigh) r.IbHigh = bi.High;
                        if (bi.Low < r.IbLow) r.IbLow = bi.Low;
                    }
                    foreach (var kv in vad.PriceLevels)
                    {
                        var lv = kv.Value;
                        if (lv == null) continue;
                        double v = lv.Volume;
                        if (!(v > 0)) continue;
                        // Buy and sell are floored at zero, and neutral is whatever volume is
                        // left. For example, volume 10 with buy 6 and sell 3 gives neutral 1, and
                        // buy 7 with sell 5 gives neutral 0.
                        double ba = Math.Max(0, lv.BuyVolume), sa = Math.Max(0, lv.SellVolume),
                               nu = Math.Max(0, v - ba - sa);
                        r.PriceVolumeSum += kv.Key * v; r.Volume += v; r.BuyVolume += ba; r.SellVolume += sa; r.NeutralVolume += nu;
                        if (r.Buckets != null)
                        {
                            // The bucket key is the price in whole ticks. For example, price
                            // 4500.25 with tick 0.25 gives key 18001.
                            long key = (long)Math.Round(kv.Key / tk);
                            if (!r.Buckets.TryGetValue(key, out var acc))
                            {
                                acc = new double[3];
                                r.Buckets[key] = acc;
                            }
                            acc[0] += ba; acc[1] += sa; acc[2] += nu;
                        }
                    }
                }
            }
            catch (InvalidOperationException) { return null; }
            catch (ArgumentException) { return null; }
            return r;
        }

        /// <summary>
        /// Clamps the user setting so value-area code never sees 0 or more than 100.
        /// </summary>
        private int DomVaPct => Math.Max(1, Math.Min(100, SessionLevelsVaPct));

        private static RangeProfile DomSessRows(Dictionary<long, double[]> vol, double pLo, double pHi, double tick,
                                      DateTime t0, DateTime t1, int vaPct = 68)
        {
            // Each row is one tick high (RowTicks = 1), so the bucket keys from DomSvaRead map
            // directly onto rows.
            var sess = new RangeProfile
            {
                StartTicks = t0.Ticks, EndTicks = t1.Ticks, PriceLow = pLo, PriceHigh = pHi, RowTicks = 1, ValueAreaPct = vaPct,
                BuiltUtc = DateTime.UtcNow, TickSize = tick
            };
            // Rounding the bounds outward keeps the extreme prices inside the row span. For
            // example, 100.1 to 100.6 with tick 0.25 gives qlo 400 and qhi 403.
            long qlo = (long)Math.Floor(pLo / tick);
            long qhi = (long)Math.Ceiling(pHi / tick);
            // The value area is computed only when the rows filled successfully; otherwise the
            // profile keeps an empty row array rather than null.
            if (vol != null && RpFillRows(sess, vol, qlo, qhi, 1, tick, out int winTotal))
                RpFillValueArea(sess, winTotal, vaPct);
            else
                sess.RowVolumes ??= Array.Empty<long>();
            return sess;
        }

        private static string DomSvaDiskKey(string sym, double tick)
            => (sym ?? TextResources.DefaultSymbol()) + TextResources.KeySeparator() + tick.ToString(TextResources.NumberFormat(), CultureInfo.InvariantCulture);

        private static string DomSvaDiskPath(string key)
        {
            // The key is passed through SafeFileName before it becomes part of the file name under
            // the user's Documents folder.
            string name = SafeFileName(key);
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), TextResources.DataFolderName(),
                TextResources.SvaFilePrefix() + name + TextResources.SvaFileExtension());
        }

        // still-open session (close == DateTime.MaxValue): one day from the open
        private static long DomSvaDoneTk(DateTime openUtc, DateTime closeUtc)
            => closeUtc != DateTime.MaxValue ? closeUtc.Ticks : openUtc.Ticks + TimeSpan.TicksPerDay;

        // cached finished aggregate; the first call for a key loads the file on a background thread
        private static DiskCacheEntry DomSvaDiskGet(string sym, double tick, long openTk, long closeTk)
        {
            // The holder carries the cache key (in its Path field) to the loader thread.
            var bx = new DiskKeyHolder();
            if (sym == null || tick <= 0) return null;
            bx.Path = DomSvaDiskKey(sym, tick);
            lock (s_svaDiskLock)
            {
                // The entry set is created on first use, so later callers see IsLoading and do not
                // start a second loader.
                if (!s_svaDisk.TryGetValue(bx.Path, out var set)) { set = new SvaDiskEntry(); s_svaDisk[bx.Path] = set; }
                if (!set.IsLoaded)
                {
                    if (!set.IsLoading)
                    {
                        var task = new DiskLoadWorker { PathHolder = bx, Store = set };
                        set.IsLoading = true;
                        try
                        {
                            // The file is read off the calling thread; until the load completes,
                            // every lookup returns null.
                            new Thread(task.Run) { IsBackground = true, Name = TextResources.SvaLoadThreadName() }.Start();
                        }
                        catch { set.IsLoading = false; }
                    }
                    return null;
                }
                // A record matches only when both its open and its close equal the request, so a
                // session whose close time changed is not served from disk.
                return set.Entries.TryGetValue(openTk, out var hit) && hit.CloseTicks == closeTk ? hit : null;
            }
        }

        // live scan is authority: file adds missing spans only, flag=whole file parsed
        private static void DomSvaDiskLoad(string key, SvaDiskEntry set)
        {
            var map = new Dictionary<long, DiskCacheEntry>(16);
            // The file is parsed outside the lock, and only the merge below holds s_svaDiskLock.
            bool cap = DomSvaDiskReadFile(DomSvaDiskPath(key), map);
            lock (s_svaDiskLock)
            {
                // Records that were already present, for example ones added by a write during the
                // load, are kept; the file only fills gaps.
                foreach (var kv in map) if (!set.Entries.ContainsKey(kv.Key)) set.Entries[kv.Key] = kv.Value;
                // IsComplete records whether the whole file was read; DomSvaDiskOffer uses it to
                // decide whether writing is allowed.
                set.IsComplete = cap;
                set.IsLoaded = true;
                set.IsLoading = false;
            }
        }

        // whole file; rejected on any error. true = entire span parsed, usable as positive cap
        private static bool DomSvaDiskReadFile(string path, Dictionary<long, DiskCacheEntry> into)
        {
            try
            {
                // A missing file counts as a full, empty read, so writes can create it.
                if (!File.Exists(path)) return true; // nothing yet: definitive, can cap
                var inv = CultureInfo.InvariantCulture;
                foreach (var line in File.ReadAllLines(path))
                {
                    // Empty lines and lines starting with # (such as the header written by
                    // DomSvaDiskWrite) are skipped.
                    if (line.Length == 0 || line[0] == '#') continue;
                    try
                    {
                        var f = line.Split('\t');
                        // A record has nine tab-separated fields: open and close ticks, five
                        // volume totals, a bucket list, and a bar list.
                        if (f.Length < 9) continue;
                        var a = new DiskCacheEntry
                        {
                            OpenTicks = long.Parse(f[0], inv), CloseTicks = long.Parse(f[1], inv), PriceVolumeSum = double.Parse(f[2], inv),
                            Volume = double.Parse(f[3], inv), BuyVolume = double.Parse(f[4], inv), SellVolume = double.Parse(f[5], inv),
                            NeutralVolume = double.Parse(f[6], inv), Buckets = new Dictionary<long, double[]>(512)
                        };
                        // Buckets are written as key:buy:sell:neutral; entries. Entries with fewer
                        // than four parts are skipped.
                        foreach (var c in f[7].Split(';'))
                        {
                            if (c.Length == 0) continue;
                            var p = c.Split(':');
                            if (p.Length < 4) continue;
                            a.Buckets[long.Parse(p[0], inv)] =
                                new[] { double.Parse(p[1], inv), double.Parse(p[2], inv), double.Parse(p[3], inv) };
                        }
                        var kt = new List<long>(1500);
                        var hi = new List<double>(1500);
                        var lo2 = new List<double>(1500);
                        var op = new List<double>(1500);
                        // Bars are written as ticks:open:high:low; entries. The local list names
                        // do not follow that order, but the assignments below map the second part
                        // to BarOpen, the third to BarHigh, and the fourth to BarLow.
                        foreach (var c in f[8].Split(';'))
                        {
                            if (c.Length == 0) continue;
                            var p = c.Split(':');
                            if (p.Length < 4) continue;
                            kt.Add(long.Parse(p[0], inv));
                            hi.Add(double.Parse(p[1], inv));
                            lo2.Add(double.Parse(p[2], inv));
                            op.Add(double.Parse(p[3], inv));
                        }
                        a.BarTicks = kt.ToArray();
                        a.BarOpen = hi.ToArray();
                        a.BarHigh = lo2.ToArray();
                        a.BarLow = op.ToArray();
                        // A record is kept only if it has volume, buckets, and bars. A later line
                        // with the same open ticks replaces an earlier one.
                        if (a.Volume > 0 && a.Buckets.Count > 0 && a.BarTicks.Length > 0) into[a.OpenTicks] = a;
                    }
                    catch { }
                }
                return true;
            }
            catch { return false; }
        }

        private static PriceRange DomSvaDiskRead(DiskCacheEntry d, long fromTk, long toTk, long ibEndTk, bool wantVol)
        {
            if (d == null) return null;
            // Volume totals and buckets can be used only when the window contains the whole
            // record. For example, a record from 09:30 to 16:00 read for 10:00 to 16:00 gives only
            // the open, high, and low of bars from 10:00, with volume fields left at their
            // defaults.
            bool coversSolo = fromTk <= d.OpenTicks && toTk >= d.CloseTicks;
            if (wantVol && !coversSolo) return null;   // bucket maps cannot stitch across records
            var r = new PriceRange { Buckets = wantVol ? new Dictionary<long, double[]>(d.Buckets.Count) : null };
            // Bar ticks were stored in history order, so the loop can stop at the first bar at or
            // past toTk.
            for (int i = 0; i < d.BarTicks.Length; i++)
            {
                long t = d.BarTicks[i];
                if (t < fromTk) continue;
                if (t >= toTk) break;
                if (double.IsNaN(r.Open)) r.Open = d.BarOpen[i];
                if (d.BarHigh[i] > r.High) r.High = d.BarHigh[i];
                if (d.BarLow[i] < r.Low) r.Low = d.BarLow[i];
                if (t < ibEndTk)
                {
                    if (d.BarHigh[i] > r.IbHigh) r.IbHigh = d.BarHigh[i];
                    if (d.BarLow[i] < r.IbLow) r.IbLow = d.BarLow[i];
                }
            }
            if (coversSolo)
            {
                r.PriceVolumeSum = d.PriceVolumeSum; r.Volume = d.Volume; r.BuyVolume = d.BuyVolume; r.SellVolume = d.SellVolume; r.NeutralVolume = d.NeutralVolume;
                if (r.Buckets != null)
                    foreach (var kv in d.Buckets) r.Buckets[kv.Key] = new[] { kv.Value[0], kv.Value[1], kv.Value[2] };
            }
            return r;
        }

        // save finished window from the scan that just produced it
        private static void DomSvaDiskOffer(DomSvaState s, long openTk, long closeTk, PriceRange agg)
        {
            try
            {
                var bx = new DiskWriteWorker();
                // Only a window with history, a bucket map, and positive volume is worth saving.
                if (s == null || s.hd == null || agg == null || agg.Buckets == null || !(agg.Volume > 0)) return;
                // If the scanned history starts after the window opens, the totals miss the start
                // of the window and must not be stored.
                if (s.fromTk > openTk) return;       // floor above window start: incomplete
                // Windows still open, or closed less than two minutes ago, are skipped because
                // late bars could still change them.
                if (closeTk == long.MaxValue || closeTk > DateTime.UtcNow.AddMinutes(-2).Ticks) return; // not closed yet
                bx.Path = DomSvaDiskKey(s.sym, s.tick);
                var id = bx.Path + TextResources.IdSeparator() + openTk.ToString(CultureInfo.InvariantCulture) + TextResources.IdSeparator() + closeTk.ToString(CultureInfo.InvariantCulture);
                lock (s_svaDiskLock)
                {
                    // The id (key, open, close) is reserved before the slow scan, so the same
                    // window is written at most once per process while a write is pending or done.
                    if (s_svaDiskWrote.Contains(id)) return;
                    // nothing cap-safe to add
                    if (s_svaDisk.TryGetValue(bx.Path, out var set) && set.IsLoaded && !set.IsComplete) return;
                    s_svaDiskWrote.Add(id);
                }
                var src = s.hd;
                var bkc = new List<long>(1500);
                var bkh = new List<double>(1500);
                var bkl = new List<double>(1500);
                var bko = new List<double>(1500);
                int n = src.Count;
                for (int i = 0; i < n; i++)
                {
                    // The bars are rescanned to store their open, high, and low, so DomSvaDiskRead
                    // can later rebuild partial windows.
                    if (!(src[i, SeekOriginHistory.Begin] is HistoryItemBar bi)) continue;
                    long t = bi.TimeLeft.Ticks;
                    if (t < openTk) continue;
                    if (t >= closeTk) break;
                    var vad = bi.VolumeAnalysisData;
                    if (vad == null || vad.PriceLevels == null || vad.PriceLevels.Count == 0) continue;
                    bkc.Add(t); bkh.Add(bi.Open); bkl.Add(bi.High); bko.Add(bi.Low);
                }
                if (bkc.Count == 0)
                {
                    // With no qualifying bars, the reservation is released so a later offer can
                    // try again.
                    lock (s_svaDiskLock) s_svaDiskWrote.Remove(id);
                    return;
                }
                bx.Snapshot = new DiskCacheEntry
                {
                    OpenTicks = openTk, CloseTicks = closeTk, PriceVolumeSum = agg.PriceVolumeSum, Volume = agg.Volume,
                    BuyVolume = agg.BuyVolume, SellVolume = agg.SellVolume, NeutralVolume = agg.NeutralVolume,
                    Buckets = new Dictionary<long, double[]>(agg.Buckets.Count),
                    BarTicks = bkc.ToArray(), BarOpen = bkh.ToArray(), BarHigh = bkl.ToArray(), BarLow = bko.ToArray()
                };
                // The buckets are copied into the snapshot so the write thread does not share
                // arrays with the caller's aggregate.
                foreach (var kv in agg.Buckets) bx.Snapshot.Buckets[kv.Key] = new[] { kv.Value[0], kv.Value[1], kv.Value[2] };
                // The file is rewritten on a background thread; the worker receives the key and
                // the snapshot.
                new Thread(bx.Run) { IsBackground = true, Name = TextResources.SvaWriteThreadName() }.Start();
            }
            catch (InvalidOperationException) { }
            catch (ArgumentException) { }
            catch { }
        }

        private static void DomSvaDiskWrite(string key, DiskCacheEntry d)
        {
            var path = DomSvaDiskPath(key);
            var tmp = path + TextResources.TempSuffix();
            // The whole read-merge-write runs under s_svaDiskLock, so concurrent writes and the
            // in-memory merge cannot interleave.
            lock (s_svaDiskLock)
            {
                try
                {
                    var map = new Dictionary<long, DiskCacheEntry>(16);
                    // The file is re-read first so records written earlier, possibly by other
                    // instances, are kept.
                    if (!DomSvaDiskReadFile(path, map)) return; // unreadable/foreign: never clobber an intact file
                    map[d.OpenTicks] = d;
                    if (s_svaDisk.TryGetValue(key, out var set))
                    {
                        // The new record goes into the in-memory cache as well, so lookups find it
                        // without a reload.
                        set.Entries[d.OpenTicks] = d;
                        foreach (var kv in map) if (!set.Entries.ContainsKey(kv.Key)) set.Entries[kv.Key] = kv.Value;
                    }
                    var keys = new List<long>(map.Keys);
                    keys.Sort();
                    // The oldest sessions by open ticks are dropped above DomSvaDiskCap. For
                    // example, with a cap of 3 and 5 records, keys[0] and keys[1] are removed.
                    for (int drop = 0; drop < keys.Count - DomSvaDiskCap; drop++) map.Remove(keys[drop]);
                    keys = new List<long>(map.Keys);
                    keys.Sort();
                    var inv = CultureInfo.InvariantCulture;
                    var fmt = TextResources.NumberFormat();
                    var sb = new StringBuilder(256 * 1024);
                    // The header line starts the comment lines that DomSvaDiskReadFile skips, and
                    // it records the cache key.
                    sb.Append(TextResources.SvaFileHeader()).Append(key).Append('\n');
                    foreach (var k in keys)
                    {
                        var a = map[k];
                        sb.Append(a.OpenTicks.ToString(inv)).Append('\t').Append(a.CloseTicks.ToString(inv)).Append('\t')
                          .Append(a.PriceVolumeSum.ToString(fmt, inv)).Append('\t').Append(a.Volume.ToString(fmt, inv)).Append('\t')
                          .Append(a.BuyVolume.ToString(fmt, inv)).Append('\t').Append(a.SellVolume.ToString(fmt, inv)).Append('\t')
                          .Append(a.NeutralVolume.ToString(fmt, inv)).Append('\t');
                        foreach (var kv in a.Buckets)
                            sb.Append(kv.Key.ToString(inv)).Append(':').Append(kv.Value[0].ToString(fmt, inv)).Append(':')
                              .Append(kv.Value[1].ToString(fmt, inv)).Append(':').Append(kv.Value[2].ToString(fmt, inv)).Append(';');
                        sb.Append('\t');
                        for (int i = 0; i < a.BarTicks.Length; i++)
                            sb.Append(a.BarTicks[i].ToString(inv)).Append(':').Append(a.BarOpen[i].ToString(fmt, inv)).Append(':')
                              .Append(a.BarHigh[i].ToString(fmt, inv)).Append(':').Append(a.BarLow[i].ToString(fmt, inv)).Append(';');
                        sb.Append('\n');
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    // The file is written to a temporary path first and then swapped in, so a
                    // reader sees either the old or the new file in full.
                    File.WriteAllText(tmp, sb.ToString(), new UTF8Encoding(false));
                    if (File.Exists(path)) File.Replace(tmp, path, null); else File.Move(tmp, path);
                }
                catch
                {
                    // On any failure the existing file stays as it was, and the temporary file is
                    // removed if present.
                    try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                }
            }
        }

        internal DomSnapshot DomPublishIfDirty()
        {
            var now = DateTime.UtcNow.Ticks;
            lock (_domLock)
            {
                var b = _domBook;
                // With no book attached, nothing is published.
                if (b == null) return null;
                DomFlowEnsureLocked(b);
                var f = _domFlow;
                if (f != null) DomFlowAdvanceLocked(f, b, now);
                DomFlowStoreTickLocked(now);
                if (DomDelCumulative)
                {
                    // cumulative pulls since attach, with an optional periodic reset (0 = off)
                    int delReset = Math.Max(0, Math.Min(3600, DomDelCumResetSec));
                    // The first reset happens three seconds after b.s, and only while no add/pull
                    // reset has happened yet (addPullMinTicks == 0).
                    if (b.addPullMinTicks == 0 && b.s > 0 && now - b.s >= 3 * TimeSpan.TicksPerSecond)
                        DomResetAddPullLocked(b, now);
                    // The reset interval is measured from the last reset, or else from b.S, or
                    // else from b.s. For example, with 60 s and an anchor at 10:00:00, the reset
                    // fires at 10:01:00 or later.
                    long anchor = b.addPullMinTicks > 0 ? b.addPullMinTicks : (b.S > 0 ? b.S : b.s);
                    if (delReset > 0 && anchor > 0 && now - anchor >= delReset * TimeSpan.TicksPerSecond)
                        DomResetAddPullLocked(b, now);
                }
                var snap = _domSnap;
                bool sz = snap != null && snap.levelCount == b.bins && snap.rateSlots == b.ringWin;
                // An existing snapshot of the right size is returned as it is when nothing
                // changed, or when it was rebuilt less than 33 ms ago.
                if (sz && (!b.HasNewData || now - _domSnapTicks < 33L * TimeSpan.TicksPerMillisecond))
                    return snap; // unchanged, or published less than 33 ms ago
                // The snapshot is reallocated only when the level count or the ring width changed;
                // otherwise the same object is overwritten on each publish.
                if (!sz) { snap = new DomSnapshot(b.bins, b.ringWin); _domSnap = snap; }
                // Pending updates are drained into the book before the arrays are copied, so the
                // snapshot includes them.
                DomDrainPendingLocked(b, now);
                snap.wLo = b.originTick; snap.tick = b.tickSize; snap.publishTicks = now;
                snap.afterRange = b.topBid; snap.closeRange = b.topAsk;
                snap.cpo = b.quotes; snap.d = b.skippedNonDepth; snap.E = b.qOrder; snap.e = b.qAggregate; snap.coc = b.firstQuote;
                int cn = b.bins;
                Array.Copy(b.yRemB, snap.sums, cn); Array.Copy(b.yRemA, snap.cumBid, cn);
                Array.Copy(b.hitB, snap.bidPrices, cn); Array.Copy(b.k, snap.bidPricesBase, cn); Array.Copy(b.bidF, snap.askPrices, cn);
                Array.Copy(b.hitA, snap.bidMass, cn); Array.Copy(b.K, snap.bidMassBase, cn); Array.Copy(b.askF, snap.askLive, cn);
                Array.Copy(b.ordA, snap.cumCovCntAsk, cn); Array.Copy(b.ordB, snap.cumCovCntBid, cn);
                Array.Copy(b.lvlRefBurstsA, snap.domAsk, cn); Array.Copy(b.lvlRefBurstsB, snap.domBid, cn);
                Array.Copy(b.lBuys, snap.decayAsks, cn); Array.Copy(b.lSells, snap.decayBids, cn); Array.Copy(b.lBuys, snap.n, cn); Array.Copy(b.lSells, snap.O, cn);
                Array.Copy(b.buyQ, snap.M, cn); Array.Copy(b.sellQ, snap.m, cn); Array.Copy(b.buyTr, snap.buyTr, cn); Array.Copy(b.sellTr, snap.sellTr, cn);
                Array.Copy(b.shEatBid, snap.askShare, cn); Array.Copy(b.shEat, snap.bidShare, cn); Array.Copy(b.shEatSellRun, snap.askShareRun, cn); Array.Copy(b.shEatBuyRun, snap.bidShareRun, cn);
                Array.Copy(b.shRunLoBid, snap.askProm, cn); Array.Copy(b.shRunLoAsk, snap.bidProm, cn); Array.Copy(b.shRunHiAsk, snap.askInner, cn); Array.Copy(b.shRunHiBid, snap.bidInner, cn);
                Array.Copy(b.chgCntA, snap.askHits, cn); Array.Copy(b.chgCntB, snap.bidHits, cn);
                Array.Copy(b.yhFlowA, snap.askDepthCum, cn); Array.Copy(b.yhFlowB, snap.bidDepthCum, cn); Array.Copy(b.yhAddA, snap.askAttr, cn); Array.Copy(b.yhAddB, snap.bidAttr, cn);
                Array.Copy(b.lvlFlowA, snap.liveAskW, cn); Array.Copy(b.lvlFlowB, snap.liveBidW, cn);
                Array.Copy(b.lBuysTk, snap.lastAskTk, cn); Array.Copy(b.lSellsTk, snap.lastBidTk, cn); Array.Copy(b.shEatBuyTk, snap.shRingTk, cn); Array.Copy(b.shEatSellTk, snap.shRingTk2, cn);
                Array.Copy(b.lcBuy, snap.topAskN, cn); Array.Copy(b.lcSell, snap.topBidN, cn); Array.Copy(b.liBuy8, snap.othBookAge, cn); Array.Copy(b.liSell8, snap.othBookMass, cn);
                Array.Copy(b.lvlBB, snap.bidCap, cn); Array.Copy(b.lvlBA, snap.askCap, cn);
                // Each level carries 8 slices, hence cn * 8.
                Array.Copy(b.liBuy, snap.bookAge, cn * 8); Array.Copy(b.liSell, snap.bookMassBid, cn * 8);
                for (int i = 0; i < cn; i++)
                {
                    // The previous recent total shown is the side that closed most recently.
                    bool buyNewer = b.lsBuyTk[i] >= b.lsSellTk[i];
                    // When both sides have the same timestamp, the buy side is used.
                    snap.peakTk[i] = buyNewer ? b.lsBuyTk[i] : b.lsSellTk[i];
                    snap.peakValue[i] = buyNewer ? b.lsBuy[i] : b.lsSell[i];
                }
                long tkDom = now / TimeSpan.TicksPerSecond;
                int db = b.ringWin;
                for (int i = 0; i < cn; i++)
                {                                 // windowed per-price add and pull volume
                    long spBid = 0, spAsk = 0, spAbid = 0, spAask = 0;
                    // Each level owns ringWin consecutive slots, starting at i * ringWin.
                    int ob = i * db;
                    for (int j = 0; j < db; j++)
                    {
                        int k = ob + j;
                        long tk = b.ringBU[k];
                        // Slot stamps are in whole seconds; a slot counts only if it is set and
                        // less than ringWin seconds old. For example, with ringWin 30, an age of
                        // 29 counts and an age of 30 does not.
                        if (tk == 0 || tkDom - tk >= db) continue;
                        spBid += b.ringWashB[k];
                        spAsk += b.ringWashA[k];
                        spAbid += b.ringB[k];
                        spAask += b.ringA[k];
                    }
                    // The ring holds volumes in thousandths, so the sums are scaled back by 0.001.
                    snap.cumCovPC[i] = spBid * 0.001;
                    snap.cumMassDN[i] = spAsk * 0.001;
                    snap.cumCovDN[i] = spAbid * 0.001;
                    snap.cumMassPC[i] = spAask * 0.001;
                }
                // The version is bumped and the dirty flag cleared only after a full rebuild, so
                // readers can tell a new snapshot from a reused one by the version.
                b.Version++;
                snap.version = b.Version;
                b.HasNewData = false;
                _domSnapTicks = now;
                return snap;
            }
        }

        /// <summary>
        /// The tape is a ring of DOM_TAPE_N prints. Indexes wrap with a mask, so DOM_TAPE_N must be
        /// a power of two; _dtHead is the next slot to write and _dtCount is the number filled.
        /// </summary>
        private readonly long[] _dtTicks = new long[DOM_TAPE_N];
        private readonly long[] _tapeTradeKeys = new long[DOM_TAPE_N];   // price tick key of the print
        private readonly int[] _dtSide = new int[DOM_TAPE_N];   // +1 buy, -1 sell, 0 neutral (kept distinct)
        private readonly long[] _dtVolMilli = new long[DOM_TAPE_N];
        private readonly int[] _dtCnt = new int[DOM_TAPE_N];
        private TapeEntry[] _dtSnap = Array.Empty<TapeEntry>();
        private int _dtHead, _dtCount, _dtSnapCount;
        private long _dtSnapTicks;
        private DomSnapshot _domSnap;
        private long _domSnapTicks;

        private void DomTapePushLocked(long now, long tk, double volume, int aggressor)
        {
            // Any positive aggressor value counts as a buy and any negative one as a sell.
            int side = aggressor > 0 ? 1 : aggressor < 0 ? -1 : 0;
            // Volume is stored in thousandths. For example, 0.5 becomes 500.
            long milli = (long)Math.Round(volume * 1000.0);
            // The grouping window is clamped to 0..500 ms, and 0 turns coalescing off.
            long gw = Math.Max(0, Math.Min(500, DomTapeGroupMs)) * TimeSpan.TicksPerMillisecond;
            if (_dtCount > 0 && gw > 0) // same-side burst at the same price: coalesce
            {
                int p = ((_dtHead - 1) & (DOM_TAPE_N - 1));
                // The newest entry absorbs this print only for the same price key and side, within
                // the window of its last update. Because the update moves its timestamp, prints at
                // 0, 80, and 160 ms with a 100 ms window end up in one entry with a count of 3.
                if (_tapeTradeKeys[p] == tk && _dtSide[p] == side && now - _dtTicks[p] <= gw)
                {
                    _dtVolMilli[p] += milli;
                    _dtCnt[p]++;
                    _dtTicks[p] = now;
                    return;
                }
            }
            _dtTicks[_dtHead] = now; _tapeTradeKeys[_dtHead] = tk; _dtSide[_dtHead] = side;
            _dtVolMilli[_dtHead] = milli; _dtCnt[_dtHead] = 1;
            // Once the ring is full, each new entry overwrites the oldest one.
            _dtHead = (_dtHead + 1) & (DOM_TAPE_N - 1);
            if (_dtCount < DOM_TAPE_N) _dtCount++;
        }

        internal int DomTapeSnapshot(int maxRows, out TapeEntry[] rows)
        {
            var now = DateTime.UtcNow.Ticks;
            // The row buffer is reused between calls and only grows, to at least 64 entries.
            if (_dtSnap.Length < maxRows) _dtSnap = new TapeEntry[Math.Max(maxRows, 64)];
            rows = _dtSnap;
            // Within 33 ms of the last fill, the previous count is returned without refilling the
            // rows.
            if (now - _dtSnapTicks < 33L * TimeSpan.TicksPerMillisecond) return _dtSnapCount;
            lock (_domLock)
            {
                int n = Math.Min(maxRows, _dtCount);
                for (int i = 0; i < n; i++)
                {
                    // Row 0 is the newest print, and later rows go back in time.
                    int p = ((_dtHead - 1 - i) & (DOM_TAPE_N - 1));
                    rows[i].A = _dtTicks[p];
                    rows[i].a = _tapeTradeKeys[p];
                    rows[i].cqc = _dtSide[p];
                    rows[i].cqd = _dtVolMilli[p] * 0.001;
                    rows[i].cqe = _dtCnt[p];
                }
                _dtSnapCount = n;
            }
            _dtSnapTicks = now;
            return _dtSnapCount;
        }

        // visible-range total effort: same window as the table footer (whole ring)
        internal void DomTapeEffort(int sec, out double buyVol, out double sellVol,
            out double neutVol, out int prints, out int usedSec)
        {
            neutVol = sellVol = buyVol = 0;
            prints = 0;
            usedSec = sec;
            long now = DateTime.UtcNow.Ticks;
            // A requested span below one second is treated as one second.
            long cut = Math.Max(1, sec) * TimeSpan.TicksPerSecond;
            long oldest = now;
            bool timeCut = false;
            lock (_domLock)
            {
                for (int i = 0; i < _dtCount; i++)
                {
                    int p = ((_dtHead - 1 - i) & (DOM_TAPE_N - 1));
                    long t = _dtTicks[p];
                    // Entries are walked newest first and the walk stops at the first one older
                    // than the span. Only the newest entry's timestamp is moved by coalescing, so
                    // the older ones stay in time order.
                    if (now - t > cut) { timeCut = true; break; }
                    oldest = t;
                    double v = _dtVolMilli[p] * 0.001;
                    if (_dtSide[p] > 0) buyVol += v;
                    else if (_dtSide[p] < 0) sellVol += v;
                    else neutVol += v;
                    prints += _dtCnt[p];
                }
                // ring only covers DOM_TAPE_N prints: report the span actually aggregated
                if (_dtCount == DOM_TAPE_N && !timeCut && now - oldest < cut)
                    usedSec = (int)Math.Max(1L, (now - oldest) / TimeSpan.TicksPerSecond);
            }
        }

        private void DomTapeReset()
        {
            // Only the indexes are cleared; old array contents are overwritten as new prints
            // arrive. Zeroing _dtSnapTicks makes the next snapshot call refill the rows at once.
            lock (_domLock) { _dtHead = 0; _dtCount = 0; _dtSnapCount = 0; _dtSnapTicks = 0; }
        }

    }
}
