using System;
using System.IO;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using TradingPlatform.BusinessLayer;
namespace Indicator18
{
    public sealed partial class Indicator18 : Indicator, IVolumeAnalysisIndicator, Contracts.IIndicatorHost
    {
        private DateTime _domSeedUtc;             // baseline seed time (UTC); MinValue until the next live snapshot
        private int _domMarkLastN;                // line count of the last mark read (count-drop diag)
        private string _domMarkLastSym;
        private int _domMarkEvPrev1, _domMarkEvPrev2, _domMarkRemEvts, _domMarkRev;
        private bool _domMarkForce;
        private long _domMarkNextTicks;
        private string _domMarkFail;
        private MarkSnapshot _domMarkPub;
        private static SynchronizationContext _domUiCtx;
        private static bool s_domDiagSupport;
        private static int _domFlowGen;
        private int _domFlowSaveN;
        private long _domFlowSaveTicks;
        private DomFlowSnapshot _domFlowSnapBuf;
        private long _domLastOpenTicks;
        private bool _domSeedNeeded;
        private const int DomFlowFileMagic = 0x5F0D1A03;
        [InputParameter("DOM diagnostic log (support only)", 1329)] public bool DomDiagLog; // arms the file-backed diagnostic log; normal use leaves it off.
        internal bool DomFlowSync(BufferSet m) // under the lock: copies _domFlow into m, incrementally where the ring still covers the gap
        {
            lock (_domLock) { DomFlow h = _domFlow;
                // NO SNAPSHOT: clear exactly once
                if (h == null || h.ivs == long.MinValue || h.time[(h.slot - 1 + h.slots) % h.slots] == long.MinValue) {
                    // m is cleared and its revision bumped only once; further calls return false
                    // until data appears.
                    if (m.lastTradeTick != long.MinValue || m.count != 0) { m.count = 0; m.lastTradeTick = long.MinValue; m.sessionId = -1L; m.tradeTotal = 0L; m.copiedTicks = -1L; m.version++; return true; }
                    return false; }
                long zE = h.ivs - 1L;
                // A full copy is needed when the generation stamp or the dimensions changed, m was
                // never synced, zE moved backwards, or the gap reaches the ring length. For
                // example, slots=600, lastTradeTick=1000 and zE=1700 gives a gap of 700, so a full copy.
                bool fl = m.sessionId != h.gen || m.count != h.slots || m.capacity != h.B || m.lastTradeTick == long.MinValue || zE < m.lastTradeTick || zE - m.lastTradeTick >= h.slots;
                if (fl) { if (m.count != h.slots || m.capacity != h.B) { m.count = h.slots; m.capacity = h.B; m.buyCells = new float[h.bidRow.Length]; m.sellCells = new float[h.askRow.Length]; m.slotStartTicks = new long[h.slots]; m.slotBaseTicks = new long[h.slots]; m.slotTradeCounts = new long[h.slots]; m.slotVolumes = new long[h.slots]; }
                    Array.Copy(h.bidRow, m.buyCells, h.bidRow.Length); Array.Copy(h.askRow, m.sellCells, h.askRow.Length); Array.Copy(h.time, m.slotStartTicks, h.slots); Array.Copy(h.left, m.slotBaseTicks, h.slots); Array.Copy(h.bestBid, m.slotTradeCounts, h.slots); Array.Copy(h.bestAsk, m.slotVolumes, h.slots);
                    m.sessionId = h.gen; m.tradeTotal = 0L; m.copiedTicks = -1L; }
                else { long sh = zE - m.lastTradeTick;
                    // This copies the sh slots just before slot. The double modulo keeps the index
                    // non-negative: with slots=600, slot=5 and sh=3, slots 2, 3 and 4 are copied.
                    for (long k = 0; k < sh; k++) { int idx = (int)(((h.slot - sh + k) % h.slots + h.slots) % h.slots);
                        Array.Copy(h.bidRow, idx * h.B, m.buyCells, idx * h.B, h.B); Array.Copy(h.askRow, idx * h.B, m.sellCells, idx * h.B, h.B);
                        m.slotStartTicks[idx] = h.time[idx]; m.slotBaseTicks[idx] = h.left[idx]; m.slotTradeCounts[idx] = h.bestBid[idx]; m.slotVolumes[idx] = h.bestAsk[idx]; }
                    if (sh > 0L) fl = true; }
                if (h.dotCommits != m.copiedTicks)
                {
                    // Rows older than dotsCount-32768 are already overwritten in the tape ring. The copy
                    // restarts one row before the last synced count, and a full copy above reset
                    // tradeTotal to 0, so the whole window is copied. For example, dotsCount=40000 and tradeTotal=0
                    // starts at 7232.
                    int cap = 32768; long fr = Math.Max(Math.Max(0L, m.tradeTotal - 1L), h.dotsCount - cap);
                    for (long j = fr; j < h.dotsCount; j++) { int si = (int)(j % cap);
                        m.tradeTimes[si] = h.dotT[si]; m.tradePriceTicks[si] = h.dotTick[si]; m.tradeBuySizes[si] = h.dotUp[si]; m.tradeSellSizes[si] = h.dotDown[si]; }
                    m.tradeTotal = h.dotsCount; m.copiedTicks = h.dotCommits; fl = true;
                }
                m.tradeHead = h.slot; m.lastTradeTick = zE; if (fl) m.version++; return fl; }
        }
        private void DomFlowReset() { lock (_domLock) { _domFlow = null; } } // owner dead: the next Calculate reallocates from zero
        private static string DomFlowPath(string sym) // flow file: sanitized symbol under Documents
        { char[] _l = Path.GetInvalidFileNameChars(); char[] _k = sym.ToCharArray();
            for (int _j = 0; _j < _k.Length; _j++) if (Array.IndexOf(_l, _k[_j]) >= 0 || _k[_j] == ' ') _k[_j] = '_';
            // Invalid file-name characters and spaces become '_': "ES 03-25" gives
            // OVSVP_ES_03-25.gz.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Trading Platform", "2347-21", "bcs", "OVSVP_" + new string(_k) + ".gz"); }
        private void DomFlowRestoreBegin(DomFlow h) // arms the restore window and hands the file read to the pool
        {
            DomFlowReadJob job = new DomFlowReadJob(); job.Owner = this;
            // cji=0 opens the restore window, and D is its start time.
            h.cji = 0; h.D = DateTime.UtcNow.Ticks; _domFlowPending = null;
            job.SymbolName = h.sym; job.Step = h.tickSize; job.Stamp = h.gen; job.Depth = h.slots; job.Limit = h.B;
            // Without a symbol or step there is nothing to read, so restore is skipped and saving
            // starts at once.
            if (string.IsNullOrEmpty(job.SymbolName) || job.Step <= 0d) { h.cji = 1; return; }
            try { ThreadPool.QueueUserWorkItem(new WaitCallback(job.Run)); }
            catch { h.cji = 1; } // pool refused work - never block on restore
        }
        private void DomFlowStoreTickLocked(long now) // under the lock: settle restore, then throttled snapshot-and-flush
        {
            DomFlowWriteJob job = new DomFlowWriteJob(); job.Owner = this;
            DomFlow h = _domFlow; if (h == null) return;
            if (h.cji == 0)
            {
                // Continuity window: the pending read must match this book generation before the wait expires.
                DomFlowSnapshot f = _domFlowPending;
                // A read tagged with another generation is ignored until the wait expires, then
                // restore is abandoned. Setting the save time to now delays the first save by one
                // full interval.
                if (f == null || f.cjv != h.gen) { if (now - h.D > DomFlowRestoreWaitTicks) { h.cji = 1; _domFlowSaveTicks = now; DomFlowLog("restore window expired, saving fresh: " + h.sym); } }
                else
                {
                    // The merge bounds need both ivs and lastIvs; _domFlowPending stays set and is
                    // retried on a later tick.
                    if (h.ivs == long.MinValue || h.lastIvs == long.MinValue) return;   // no snapshot yet: the pending merge retries on the next tick
                    // Restore is marked done before the merge, so a throwing merge still ends the
                    // restore.
                    _domFlowPending = null; h.cji = 1; _domFlowSaveTicks = now;
                    try { DomFlowMergeLocked(h, f, now); }
                    catch (Exception ex) { DomFlowLog("restore merge error: " + ex.GetType().Name + " " + ex.Message); }
                }
            }
            else
            {
                if (now - _domFlowSaveTicks < DomFlowSaveEveryTicks) return;
                if (Interlocked.CompareExchange(ref _domFlowSaving, 1, 0) != 0) return;   // a save is in flight: skip, never stack
                _domFlowSaveTicks = now; job.Result = null;
                // The shared buffer is refilled only after the in-flight flag is won.
                try { job.Result = DomFlowSnapLocked(h, now, _domFlowSnapBuf ?? (_domFlowSnapBuf = new DomFlowSnapshot())); }
                catch { }
                // No job will run, so the flag is released here.
                if (job.Result == null) { Volatile.Write(ref _domFlowSaving, 0); return; }
                // Every 20th save is logged, starting with the first.
                job.LogResult = (_domFlowSaveN++ % 20) == 0;
                try { ThreadPool.QueueUserWorkItem(new WaitCallback(job.Run)); }
                catch { Volatile.Write(ref _domFlowSaving, 0); }
            }
        }
        // Unsaved state gets one final save attempt before Dispose.
        internal void DomFlowSaveOnDispose()
        {
            DomFlowSnapshot s = null; string path = null; long now = DateTime.UtcNow.Ticks;
            lock (_domLock) { DomFlow h = _domFlow; if (h == null) return; path = h.sym;
                // Saving now would overwrite the file with a book that has not absorbed it yet.
                if (h.cji != 1) { DomFlowLog("dispose save skipped (restore still pending): " + path); return; }   // pending file kept intact for the next owner
                // This uses a fresh snapshot rather than the shared buffer, which a pooled write
                // may still hold. The file write below runs outside _domLock.
                try { s = DomFlowSnapLocked(h, now, new DomFlowSnapshot()); } catch { } }
            if (s == null) { return; }
            try { DomFlowLog("dispose save: " + DomFlowWrite(s)); }
            catch (Exception ex) { DomFlowLog("dispose save error: " + ex.GetType().Name + " " + ex.Message); }
        }
        private static DomFlowSnapshot DomFlowSnapLocked(DomFlow h, long now, DomFlowSnapshot s)
        {
            if (h.ivs == long.MinValue || string.IsNullOrEmpty(h.sym)) return null;
            int T = h.slots, Rr = h.B;
            long zE = h.ivs - 1L, z0 = zE - T + 1L;
            // A slot counts only if time holds that exact zone; slots left from an older lap of the
            // ring are skipped. Zone ivs would sit at slot slot, so zone k sits k-ivs slots from
            // it: T=600, slot=10, ivs=5000, k=4999 gives slot 9.
            int claimed = 0; for (long k = z0; k <= zE; k++) { int idx = (int)(((h.slot - h.ivs + k) % T + T) % T); if (h.time[idx] == k) claimed++; }
            if (claimed == 0) return null;
            int cap = 32768; long rowZ0 = Math.Max(0L, h.dotsCount - cap); int inwin = 0;
            // Tape rows are counted first so the snapshot can be sized; a row's key is compared
            // with zone numbers.
            for (long j = rowZ0; j < h.dotsCount; j++) { long ts = h.dotT[(int)(j % cap)]; if (ts >= z0 && ts <= zE) inwin++; }
            s.A(claimed, Rr); s.A(inwin);
            int n = 0; for (long z = z0; z <= zE; z++)
            { int idx = (int)(((h.slot - h.ivs + z) % T + T) % T); if (h.time[idx] != z) continue;
                s.ckc[n] = z; s.ckd[n] = h.left[idx]; s.cke[n] = h.bestBid[idx]; s.ckf[n] = h.bestAsk[idx];
                Array.Copy(h.bidRow, idx * Rr, s.ckg, n * Rr, Rr); Array.Copy(h.askRow, idx * Rr, s.ckh, n * Rr, Rr); n++; }
            int m = 0; for (long j = rowZ0; j < h.dotsCount; j++)
            { int idx = (int)(j % cap); long ts = h.dotT[idx]; if (ts < z0 || ts > zE) continue;
                s.cki[m] = ts; s.c[m] = h.dotTick[idx]; s.ckj[m] = h.dotUp[idx]; s.ckk[m] = h.dotDown[idx]; m++; }
            // B=100 is checked on read; cka is the save time and ckb the last zone.
            s.b = n; s.C = m; s.cjw = h.sym; s.cjx = h.tickSize; s.cjy = T; s.cjz = Rr; s.B = 100; s.cka = now; s.ckb = zE;
            return s;
        }
        private void DomFlowMergeLocked(DomFlow h, DomFlowSnapshot f, long now)
        {
            if (f.b <= 0 && f.C <= 0) { DomFlowLog("restore skipped (" + (f.a ?? "empty") + "): " + h.sym); return; }
            // Only zones in [z0, lastIvs) whose slot is still empty are filled, so live data is never
            // overwritten. mn collects the newest restored zone and mx the oldest; the sentinels
            // start swapped on purpose.
            int T = h.slots, Rr = h.B; long zE = h.ivs - 1L, z0 = zE - T + 1L, R2z = h.lastIvs; int g = 0; long mn = long.MinValue, mx = long.MaxValue;
            for (int q = 0; q < f.b; q++)
            { long z = f.ckc[q]; if (z < z0 || z >= R2z) continue;
                int idx = (int)(((h.slot - h.ivs + z) % T + T) % T); if (h.time[idx] != long.MinValue) continue;
                Array.Copy(f.ckg, q * Rr, h.bidRow, idx * Rr, Rr); Array.Copy(f.ckh, q * Rr, h.askRow, idx * Rr, Rr);
                h.time[idx] = z; h.left[idx] = f.ckd[q]; h.bestBid[idx] = f.cke[q]; h.bestAsk[idx] = f.ckf[q]; g++;
                if (z > mn) mn = z; if (z < mx) mx = z; }
            int capN = 32768; int h5 = 0; int pos = 0; int wnd = 0;
            for (int i = 0; i < f.C; i++) { long ts = f.cki[i]; if (ts >= z0 && ts < R2z) wnd++; }
            if (wnd > 0)
            {
                long cs = Math.Max(0L, h.dotsCount - capN); int oldCount = (int)(h.dotsCount - cs);
                long[] oTs = new long[oldCount]; long[] oPx = new long[oldCount]; float[] oBq = new float[oldCount]; float[] oGq = new float[oldCount];
                for (int io = 0; io < oldCount; io++) { int bi = (int)((cs + io) % capN); oTs[io] = h.dotT[bi]; oPx[io] = h.dotTick[bi]; oBq[io] = h.dotUp[bi]; oGq[io] = h.dotDown[bi]; }
                // Restored rows go first, the live rows follow; the oldest restored rows are dropped when space runs out.
                pos = Math.Min(wnd, capN - Math.Min(oldCount, capN)); h5 = wnd - pos;
                int wi = 0, written = 0, pk = 0;
                for (int i = 0; i < f.C && written < capN; i++)
                { long ts = f.cki[i]; if (ts < z0 || ts >= R2z) continue;
                  if (pk++ < h5) continue; h.dotT[written] = ts; h.dotTick[written] = f.c[i]; h.dotUp[written] = f.ckj[i]; h.dotDown[written] = f.ckk[i]; written++; wi = written; }
            // This keeps the newest live rows when not everything fits. When pos is 0 because the
            // live rows fill the ring, every live row is written back.
            int oldStart = Math.Max(0, oldCount - (capN - wi));
            for (int io = oldStart; io < oldCount && written < capN; io++)
                { h.dotT[written] = oTs[io]; h.dotTick[written] = oPx[io]; h.dotUp[written] = oBq[io]; h.dotDown[written] = oGq[io]; written++; }
                // The tape is now compacted from index 0; bumping dotCommits makes readers copy it again.
                h.dotsCount = written; h.dotCommits++;
            }
            if (g == 0 && pos == 0) { DomFlowLog("restore: nothing kept from save (" + h.sym + "), saved " + DomFlowAgo(f.cka, now)); return; }
            // A new generation makes DomFlowSync take the full-copy path, and any read still
            // tagged with the old stamp no longer matches.
            h.gen = Interlocked.Increment(ref _domFlowGen);
            var iv = System.Globalization.CultureInfo.InvariantCulture;
            // This is the gap from the newest restored zone to lastIvs, scaled by
            // GenotypeSwingSizeCvLow into the logged seconds.
            string ws = mn != long.MinValue ? ((R2z - mn - 1L) * GenotypeSwingSizeCvLow).ToString("F0", iv) + " s" : "-";
            string wm = mn != long.MinValue ? ((mn - mx + 1L) * GenotypeSwingSizeCvLow / 60d).ToString("F0", iv) + " min" : "-";
            DomFlowLog("restored " + h.sym + ": " + g + " / " + f.b + " snapshots (" + wm + ") + " + pos + " / " + f.C + " ticks (window " + ws + "), saved " + DomFlowAgo(f.cka, now));
        }
        private static string DomFlowAgo(long savedUtc, long now) => savedUtc > 0L ? ((now - savedUtc) / (double)TimeSpan.TicksPerSecond).ToString("F0", System.Globalization.CultureInfo.InvariantCulture) + " s ago" : "never";
        private static string DomFlowWrite(DomFlowSnapshot s)
        {
            System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
            string path = DomFlowPath(s.cjw), tmp = path + ".tmp"; long outLen;
            lock (_domFlowIoLock) // One-writer publish; the temporary file keeps readers from seeing a partial payload.
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                using (FileStream fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 65536))
                {
                    // The magic number is written raw ahead of the gzip stream, so a foreign file
                    // is rejected without decompressing. The footer magic inside the stream
                    // catches a truncated payload.
                    byte[] mg = BitConverter.GetBytes(DomFlowFileMagic); fs.Write(mg, 0, mg.Length);
                    using (System.IO.Compression.GZipStream gz = new System.IO.Compression.GZipStream(fs, System.IO.Compression.CompressionLevel.Fastest, leaveOpen: true))
                    using (BinaryWriter w = new BinaryWriter(gz))
                    {
                        // The field order must match DomFlowRead exactly: version 1, symbol, tick,
                        // T, Rr, 100, saved time, last zone, then the counts.
                        w.Write(1); w.Write(s.cjw); w.Write(s.cjx); w.Write(s.cjy); w.Write(s.cjz); w.Write(s.B); w.Write(s.cka); w.Write(s.ckb);
                        w.Write(s.b);
                        for (int i = 0; i < s.b; i++) { w.Write(s.ckc[i]); w.Write(s.ckd[i]); w.Write(s.cke[i]); w.Write(s.ckf[i]); }
                        // Floats are written in machine byte order; the reader block-copies them
                        // back the same way.
                        w.Write(DomFlowFloatBytes(s.ckg, s.b * s.cjz));
                        w.Write(DomFlowFloatBytes(s.ckh, s.b * s.cjz));
                        w.Write(s.C); for (int i = 0; i < s.C; i++) { w.Write(s.cki[i]); w.Write(s.c[i]); w.Write(s.ckj[i]); w.Write(s.ckk[i]); }
                        w.Write(DomFlowFileMagic);
                    }
                    // fs.Length is read after the gzip stream is disposed, so it includes the
                    // final compressed bytes.
                    outLen = fs.Length;
                }
                // File.Replace needs an existing target, so the first write moves the temporary
                // file instead.
                if (File.Exists(path)) File.Replace(tmp, path, null); else File.Move(tmp, path);
            }
            var iv = System.Globalization.CultureInfo.InvariantCulture;
            return s.cjw + ": " + s.b + " snapshots (" + (s.b * GenotypeSwingSizeCvLow / 60d).ToString("F0", iv) + " min) + " + s.C + " " + (outLen / 1024d).ToString("F0", iv) + " KB in " + sw.ElapsedMilliseconds + " ms";
        }
        private static DomFlowSnapshot DomFlowRead(string path, string sym, double tick, int T, int R2)
        {
            DomFlowSnapshot r = new DomFlowSnapshot();
            if (!File.Exists(path)) { r.a = "no file"; return r; }   // first run: empty result, not a read failure
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536))
            {
                // Every rejection returns a reason in r.a with zero rows, which the merge logs as
                // "restore skipped". A short stream throws instead.
                byte[] mg = new byte[4]; if (fs.Read(mg, 0, 4) != 4 || BitConverter.ToInt32(mg, 0) != DomFlowFileMagic) { r.a = "bad magic"; return r; }
                using (System.IO.Compression.GZipStream gz = new System.IO.Compression.GZipStream(fs, System.IO.Compression.CompressionMode.Decompress, leaveOpen: true))
                using (BinaryReader rd = new BinaryReader(gz))
                {
                    int ver = rd.ReadInt32(); if (ver != 1) { r.a = "flow version " + ver; return r; }
                    string sym2 = rd.ReadString(); double tick2 = rd.ReadDouble(); int T2 = rd.ReadInt32(); int R22 = rd.ReadInt32(); int b2 = rd.ReadInt32();
                    if (!string.Equals(sym2, sym, StringComparison.Ordinal)) { r.a = "different window " + sym2; return r; }
                    // 100 is the format constant written by DomFlowSnapLocked. Tick sizes are
                    // compared with a tolerance rather than exact equality.
                    if (Math.Abs(tick2 - tick) > 1e-12 || T2 != T || R22 != R2 || b2 != 100) { r.a = "not comparable (tick/window/levels differ)"; return r; }
                    long ts = rd.ReadInt64(), tt = rd.ReadInt64(); int n = rd.ReadInt32();
                    // Counts are bounded before allocating: zones by T, tape rows by the 32768-row
                    // ring.
                    if (n < 0 || n > T) { r.a = "bad row count " + n; return r; }
                    r.A(n, R22);
                    for (int j = 0; j < n; j++) { r.ckc[j] = rd.ReadInt64(); r.ckd[j] = rd.ReadInt64(); r.cke[j] = rd.ReadInt64(); r.ckf[j] = rd.ReadInt64(); }
                    DomFlowReadFloats(rd, r.ckg, n * R22);   // BlockCopy straight from the read bytes
                    DomFlowReadFloats(rd, r.ckh, n * R22);
                    int m = rd.ReadInt32();
                    if (m < 0 || m > 32768) { r.a = "bad tick count " + m; return r; }
                    r.A(m);
                    for (int i = 0; i < m; i++) { r.cki[i] = rd.ReadInt64(); r.c[i] = rd.ReadInt64(); r.ckj[i] = rd.ReadSingle(); r.ckk[i] = rd.ReadSingle(); }
                    if (rd.ReadInt32() != DomFlowFileMagic) { r.a = "torn write (footer)"; return r; }
                    r.cjw = sym2; r.cjx = tick2; r.cjy = T2; r.cjz = R22; r.B = b2; r.cka = ts; r.ckb = tt; r.b = n; r.C = m;
                }
            }
            return r;
        }
        private static byte[] DomFlowFloatBytes(float[] src, int n)
        { byte[] bs = new byte[n * 4]; Buffer.BlockCopy(src, 0, bs, 0, n * 4); return bs; }
        private static void DomFlowReadFloats(BinaryReader br, float[] dst, int n)
        { byte[] bs = br.ReadBytes(n * 4); if (bs.Length != n * 4) throw new EndOfStreamException(); Buffer.BlockCopy(bs, 0, dst, 0, n * 4); }
        private static void DomFlowLog(string msg)
        {
            if (!s_domDiagSupport) return; // file logging stays off unless the support option is armed
            try { string line = DateTime.Now.ToString("HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture) + " " + msg;
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "OrderVane_OVS");
                lock (_domFlowLogLock) { Directory.CreateDirectory(dir); Model.LogFileWriter.AppendLine(Path.Combine(dir, "ovs_diag.log"), line + Environment.NewLine); } }
            catch { }
        }
        // Parking: the live book is kept for a short time under the chart/symbol identity so a re-created owner can adopt it.
        internal void DomStatePark()
        {
            try {
                DomSnapshot2 p = new DomSnapshot2();
                p.A = OvChartIdSafe() ?? ""; p.ckl = DateTime.UtcNow.Ticks;

                lock (_domLock) { DomBook b = _domBook; if (b == null || b.originTick == long.MinValue || string.IsNullOrEmpty(_domSym)) return;
                    // Ownership of the book moves to the park list; this instance drops its
                    // references.
                    p.ckm = b; p.a = _domSym; _domBook = null; _domSnap = null;
                    // The tape arrays stay with this instance, so the parked copy is cloned.
                    p.ckn = (long[])_dtTicks.Clone(); p.cko = (long[])_tapeTradeKeys.Clone(); p.B = (long[])_dtVolMilli.Clone(); p.ckp = (int[])_dtSide.Clone(); p.ckq = (int[])_dtCnt.Clone(); p.ckr = _dtHead; p.cks = _dtCount;
                    p.ckt = _domSvpSinceUtc; p.cku = _domLastOpenTicks; }
                long ttl = TimeSpan.TicksPerMinute; // 1 min
                lock (s_domParkLock) {
                    for (int i = s_domPark.Count - 1; i >= 0; i--) { DomSnapshot2 o = s_domPark[i];
                        // Expired entries go, and an entry under the same chart and symbol is
                        // replaced by this newer one.
                        if (p.ckl - o.ckl > ttl || (string.Equals(o.A, p.A, StringComparison.Ordinal) && string.Equals(o.a, p.a, StringComparison.Ordinal))) s_domPark.RemoveAt(i); }
                    // At most four entries are kept; entries are appended, so index 0 is the
                    // oldest.
                    if (s_domPark.Count >= 4) s_domPark.RemoveAt(0);
                    s_domPark.Add(p); }
            }
            catch { }
        }
        private static DomSnapshot2 DomStateTakeParked(string chart, string sym, int half, int w, double tick)
        {
            long now = DateTime.UtcNow.Ticks; long ttl = TimeSpan.TicksPerMinute;
            lock (s_domParkLock)
                for (int i = s_domPark.Count - 1; i >= 0; i--) { DomSnapshot2 o = s_domPark[i];
                    if (now - o.ckl > ttl) { s_domPark.RemoveAt(i); continue; }
                    if (!string.Equals(o.A, chart ?? "", StringComparison.Ordinal) || !string.Equals(o.a, sym, StringComparison.Ordinal)) continue;
                    // A matching entry is removed even when its geometry differs; that book is
                    // then discarded.
                    s_domPark.RemoveAt(i);
                    DomBook b = o.ckm;
                    if (b == null || b.half != half || b.ringWin != w || Math.Abs(b.tickSize - tick) > 1e-12) return null;
                    return o;
                }
            return null;
        }
        private static void DomStateResyncLocked(DomBook b, long now)
        {
            Array.Clear(b.yRemB, 0, b.bins); Array.Clear(b.yRemA, 0, b.bins); Array.Clear(b.lvlBB, 0, b.bins); Array.Clear(b.lvlBA, 0, b.bins);
            b.topBid = long.MinValue; b.topAsk = long.MaxValue; b.orders.Clear(); Array.Clear(b.ordB, 0, b.bins); Array.Clear(b.ordA, 0, b.bins);
            Array.Clear(b.tapeId, 0, b.tapeId.Length); Array.Clear(b.tapeT, 0, b.tapeT.Length); b.tapeHead = 0; b.tapeCount = 0;
            Array.Clear(b.tcRem, 0, b.tcRem.Length); Array.Clear(b.tcLine, 0, b.tcLine.Length); Array.Clear(b.tcSide, 0, b.tcSide.Length); Array.Clear(b.tcBookTk, 0, b.tcBookTk.Length);
            b.tcHead = 0; b.tcN = 0; b.aggressorReplayUntilTicks = now + 2L * TimeSpan.TicksPerSecond; b.HasNewData = true;
        }
        private bool DomStateAdoptLocked(string chart, string name, int half, int w, double tick)   // false when no matching parked state exists
        {
            DomSnapshot2 p = null; try { p = DomStateTakeParked(chart, name, half, w, tick); } catch { } // corrupt store = book resets; never fail the Calculate
            if (p == null || p.ckm == null) return false;
            long now = DateTime.UtcNow.Ticks;
            DomBook used = p.ckm;
            DomStateResyncLocked(used, now);
            _domBook = used; _domSym = name; _domSnap = null;
            _domSeedNeeded = true; _domSeedUtc = DateTime.MinValue;   // next live snapshot becomes the baseline
            // The tape is restored only when the lengths match. Masking the head assumes
            // DOM_TAPE_N is a power of two, and the count is clamped to [0, DOM_TAPE_N].
            if (p.ckn != null && p.ckn.Length == DOM_TAPE_N) { Array.Copy(p.ckn, _dtTicks, DOM_TAPE_N); Array.Copy(p.cko, _tapeTradeKeys, DOM_TAPE_N); Array.Copy(p.B, _dtVolMilli, DOM_TAPE_N); Array.Copy(p.ckp, _dtSide, DOM_TAPE_N); Array.Copy(p.ckq, _dtCnt, DOM_TAPE_N); _dtHead = p.ckr & (DOM_TAPE_N - 1); _dtCount = Math.Max(0, Math.Min(DOM_TAPE_N, p.cks)); _dtSnapCount = 0; _dtSnapTicks = 0L; }
            _domSvpSinceUtc = p.ckt; _domLastOpenTicks = p.cku;
            return true;
        }
        internal string DomMarkDiag() { MarkSnapshot k = _domMarkPub; return (_domUiCtx != null ? "ctx=UI" : "ctx=NONE(pre-UI)") + " path=" + _domMarkPath + " lines=" + (k?.Ticks?.Length ?? 0); }
        internal string DomMarkTakeFail() => Interlocked.Exchange(ref _domMarkFail, null);
        internal static void DomMarkCaptureUiCtx()
        {
            // _domUiCtx is static, so only the first capture across instances sticks.
            if (_domUiCtx != null) return; // first Calculate runs on the UI thread
            try { var c = SynchronizationContext.Current; if (c != null) { _domUiCtx = c; DomMarkLog("uictx captured: " + c.GetType().Name); } } catch { }
        }
        internal static string DomMarkLastPath() => _domMarkPath; // last line-read path taken
        internal void DomMarksTick()   // every Calculate: re-reads the user's horizontal and trend lines as price marks
        {
            s_domDiagSupport = DomDiagLog; // the input arms the diagnostic sink
            long nowT = System.Diagnostics.Stopwatch.GetTimestamp();
            // A forced read skips the throttle. With a 10 MHz Stopwatch, the next read is
            // 3,000,000 ticks later.
            if (!_domMarkForce && nowT < Interlocked.Read(ref _domMarkNextTicks)) return; _domMarkForce = false;
            Interlocked.Exchange(ref _domMarkNextTicks, nowT + System.Diagnostics.Stopwatch.Frequency * 3 / 10); // ~300 ms
            try {
                var ch = CurrentChart; var sym = Symbol; double tick = 0; try { tick = sym?.TickSize ?? 0d; } catch { }
                // Publishing null keeps marks from a previous chart or symbol from lingering.
                if (ch == null || sym == null || tick <= 0) { _domMarkPub = null; return; }
                System.Collections.Generic.List<TradingPlatform.BusinessLayer.Chart.IDrawing> dw = null; try { dw = ch.Drawings?.GetAll(sym); } catch { }
                if (dw == null) { _domMarkPub = null; return; }
                DomMarkHook(ch.Drawings);
                var vals = new System.Collections.Generic.List<long>(8);
                var cols = new System.Collections.Generic.List<System.Drawing.Color>(8);
                foreach (TradingPlatform.BusinessLayer.Chart.IDrawing d in dw)
                {
                    if (d == null) continue;
                    try
                    {
                        var dt = d.Type;
                        if (!(dt == TradingPlatform.BusinessLayer.Chart.DrawingType.Hline || dt == TradingPlatform.BusinessLayer.Chart.DrawingType.TL)) continue;
                        // Only the first point is used, so a sloped trend line marks that point's
                        // price.
                        double px = d.GetPoint(0).Item2; // price of the first point
                        if (double.IsNaN(px) || double.IsInfinity(px) || px <= 0) continue;
                        // The price becomes a tick index: tick 0.25 and px 4500.10 give 18000.4,
                        // rounded to 18000.
                        vals.Add((long)Math.Round(px / tick));
                        cols.Add(DomMarkLineColor(d));
                    }
                    catch { }
                }
                string dsym = null; try { dsym = sym.Name; } catch { }
                int remNow = Volatile.Read(ref _domMarkRemEvts);
                // A drop is logged only on the same symbol when the Remove counter matches its
                // value from two reads back.
                if (dsym == _domMarkLastSym && vals.Count < _domMarkLastN && remNow == _domMarkEvPrev2) DomMarkLog("COUNT-DROP " + dsym + ": " + _domMarkLastN + " -> " + vals.Count + " line(s) with NO Remove event since the last read (MN4-evidence monitor #2; collection-reset !=0 skepsis gated on this)"); // count dropped without a Remove event
                _domMarkEvPrev2 = _domMarkEvPrev1; _domMarkEvPrev1 = remNow;
                _domMarkLastSym = dsym; _domMarkLastN = vals.Count;
                var k = new MarkSnapshot { Ticks = vals.ToArray(), Colors = cols.ToArray() };
                // The revision changes only when the content differs, so readers can poll
                // _domMarkRev.
                if (!DomMarkSame(_domMarkPub, k)) Interlocked.Increment(ref _domMarkRev);
                _domMarkPub = k;
            }
            catch { }
        }
    }
}
