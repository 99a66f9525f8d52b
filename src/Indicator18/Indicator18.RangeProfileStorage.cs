/*
 * Keeps range profiles and user-drawn range-profile boxes across sessions using plain-text files
 * in the big-trade cache directory. Computed profiles are held in _rpCache. They are written one
 * tab-separated line at a time by RpSaveCacheLine, and RpLoadCacheFromDisk reads them back once
 * per instance. Owned box ids and their anchors live in a separate file rewritten whole through a
 * temp file. RpReloadOwnedFromDisk rebuilds the in-memory owned-box tables from that file, keeping
 * local anchors for ids marked dirty. RpDrawButton paints the toolbar glyph plus the armed and
 * failure hints.
 */
using TradingPlatform.BusinessLayer;
using TradingPlatform.BusinessLayer.Chart;
using TradingPlatform.BusinessLayer.Utils;
using BaseSymbol = TradingPlatform.BusinessLayer.Symbol;
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Linq;
using System.Collections.Concurrent;
using System.Drawing;
using System.Windows.Forms;
using System.Drawing.Drawing2D;
using Res = Resources.TextResources;
namespace Indicator18
{
	public sealed partial class Indicator18 : Indicator, IVolumeAnalysisIndicator, global::Contracts.IIndicatorHost
	{
		/// <summary>
		/// One-shot guards: once set, the cache file and the owned-ids file are not read again by
		/// RpLoadCacheFromDisk and RpLoadOwnedIds.
		/// </summary>
		private bool _rpCacheDiskLoaded, _rpOwnedLoaded;
		[InputParameter("Range profile volume color", 1065)]
		public Color RangeProfileVolumeColor = Color.FromArgb(204, 109, 38);
		/// <summary>
		/// Profiles keyed by an ordinal string key; filled from disk and keyed the same way as the
		/// first tab field of each cache line.
		/// </summary>
		private readonly Dictionary<string, RangeProfile> _rpCache = new Dictionary<string, RangeProfile>(StringComparer.Ordinal);
		/// <summary>
		/// Last time each key was appended to the cache file, used to throttle RpSaveCacheLine per
		/// key.
		/// </summary>
		private readonly Dictionary<string, DateTime> _rpCacheSaveUtc = new Dictionary<string, DateTime>(StringComparer.Ordinal);
		/// <summary>
		/// Time of the last failed button action; MinValue keeps the failure hint hidden until it
		/// is set.
		/// </summary>
		private DateTime _rpBtnFailUtc = DateTime.MinValue;
		/// <summary>
		/// Box ids found in the owned-ids file on the last reload; the anchors, origin, chart,
		/// adopted and drawing tables below are pruned or rebuilt against this set.
		/// </summary>
		private readonly HashSet<string> _rpOwnedIds = new HashSet<string>(StringComparer.Ordinal);
		private readonly Dictionary<string, (long t0, double p0, long t1, double p1)> _rpOwnedAnchors = new Dictionary<string, (long, double, long, double)>(StringComparer.Ordinal);
		private readonly HashSet<string> _rpOwnedAdopted = new HashSet<string>(StringComparer.Ordinal);
		private readonly Dictionary<string, string> _rpOwnedOrigin = new Dictionary<string, string>(StringComparer.Ordinal);
		private readonly Dictionary<string, string> _rpOwnedChart = new Dictionary<string, string>(StringComparer.Ordinal);
		private readonly Dictionary<string, IDrawing> _rpOwnedObj = new Dictionary<string, IDrawing>(StringComparer.Ordinal);
		/// <summary>
		/// Ids whose local anchors must win over the file on reload; entries are not removed by the
		/// reload itself.
		/// </summary>
		private readonly Dictionary<string, DateTime> _rpOwnedDirty = new Dictionary<string, DateTime>(StringComparer.Ordinal);
		/// <summary>
		/// Replaced wholesale rather than edited, so a reader holding the old reference never sees
		/// a dictionary mid-change.
		/// </summary>
		private volatile Dictionary<string, BoxConfig> _rpBoxCfg = new Dictionary<string, BoxConfig>(StringComparer.Ordinal);
		private static string RpOwnedIdsPath()
		{
			// Static: every instance shares one owned-ids file, unlike the per-symbol profile
			// cache.
			return Path.Combine(BigTradeCacheDir(), Res.RangeProfileOwnedFileName());
		}
		private string RpCachePath()
		{
			// If reading Symbol throws or yields null, the fallback name is used, so a path is
			// always returned.
			string sym = Res.FallbackSymbol();
			try {
				sym = Symbol?.Name ?? Res.FallbackSymbol();
			}
			catch {
			}
			return Path.Combine(BigTradeCacheDir(), Res.RangeProfileCachePrefix() + SafeFileName(sym) + Res.CacheFileExtension());
		}
		/// <summary>
		/// Writes longs comma-separated with no trailing comma; a null array appends nothing, which
		/// RpParseCsvLong reads back as an empty array.
		/// </summary>
		private static void RpAppendCsvLong(StringBuilder sb, long[] a)
		{
			if (a == null)
				return;
			for (int i = 0; i < a.Length; i++) {
				if (i > 0)
					sb.Append(',');
				sb.Append(a[i]);
			}
		}
		private static void RpAppendCsvVol(StringBuilder sb, double[] a)
		{
			if (a == null)
				return;
			var inv = System.Globalization.CultureInfo.InvariantCulture;
			for (int i = 0; i < a.Length; i++) {
				if (i > 0)
					sb.Append(',');
				// Volumes are stored rounded; Math.Round uses banker's rounding, so 12.6 becomes
				// 13 and 2.5 becomes 2, and fractions are lost on reload.
				sb.Append(Math.Round(a[i]).ToString(Res.RoundedNumberFormat(), inv));
			}
		}
		private static long[] RpParseCsvLong(string s)
		{
			// Null or empty text gives an empty array; any malformed part makes long.Parse throw,
			// and the caller drops the whole line.
			if (string.IsNullOrEmpty(s))
				return Array.Empty<long>();
			var parts = s.Split(',');
			var r = new long[parts.Length];
			var inv = System.Globalization.CultureInfo.InvariantCulture;
			for (int i = 0; i < parts.Length; i++)
				r[i] = long.Parse(parts[i], inv);
			return r;
		}
		private static double[] RpParseCsvDouble(string s)
		{
			if (string.IsNullOrEmpty(s))
				return Array.Empty<double>();
			var parts = s.Split(',');
			var r = new double[parts.Length];
			var inv = System.Globalization.CultureInfo.InvariantCulture;
			for (int i = 0; i < parts.Length; i++)
				r[i] = double.Parse(parts[i], inv);
			return r;
		}
		private void RpLoadCacheFromDisk()
		{
			// Only the first successful pass sets the flag; if the outer try fails the next call
			// tries again.
			if (_rpCacheDiskLoaded)
				return;
			try {
				string path = RpCachePath();
				string[] lines;
				// Reading under the same lock as the background appends keeps a half-written line
				// from being read mid-write.
				lock (_rpCacheFileLock) {
					if (!File.Exists(path)) {
						_rpCacheDiskLoaded = true;
						return;
					}
					lines = File.ReadAllLines(path);
				}
				var inv = System.Globalization.CultureInfo.InvariantCulture;
				foreach (string raw in lines) {
					// A line needs at least 19 tab fields and a non-empty key; shorter lines are
					// skipped rather than failing the load.
					string line = raw?.TrimEnd(new[] { '\r', '\n' });
					if (string.IsNullOrEmpty(line))
						continue;
					var p = line.Split('\t');
					if (p.Length < 19 || string.IsNullOrEmpty(p[0]))
						continue;
					// A parse failure in one line drops only that entry; later lines still load,
					// and a later line with the same key overwrites an earlier one.
					try {
						var e = new RangeProfile {
							StartTicks = long.Parse(p[1], inv),
							EndTicks = long.Parse(p[2], inv),
							LowPrice = double.Parse(p[3], inv),
							HighPrice = double.Parse(p[4], inv),
							StartIndex = int.Parse(p[5], inv),
							EndIndex = int.Parse(p[6], inv),
							TickSize = double.Parse(p[7], inv),
							FromTicks = long.Parse(p[8], inv),
							ToTicks = long.Parse(p[9], inv),
							LastTicks = long.Parse(p[10], inv),
							MaxVolume = double.Parse(p[11], inv),
							PocPrice = double.Parse(p[DomSvaDiskCap], inv),
							BinCount = int.Parse(p[13], inv),
							TotalVolume = double.Parse(p[14], inv),
							BinTicks = RpParseCsvLong(p[15]),
							BuyVolumes = RpParseCsvDouble(p[16]),
							SellVolumes = RpParseCsvDouble(p[17]),
							DeltaVolumes = string.IsNullOrEmpty(p[18]) ? null : RpParseCsvDouble(p[18]),
							RequestUtc = DateTime.UtcNow.AddSeconds(-25)
						};
						// Kept only if there is at least one bin and the buy, sell and, when
						// present, delta arrays all have the same length as BinTicks; an empty
						// delta field loads as null and passes.
						if (e.BinTicks != null && e.BinTicks.Length > 0 && e.BuyVolumes != null && e.BuyVolumes.Length == e.BinTicks.Length && e.SellVolumes != null && e.SellVolumes.Length == e.BinTicks.Length && (e.DeltaVolumes == null || e.DeltaVolumes.Length == e.BinTicks.Length))
							_rpCache[p[0]] = e;
					}
					catch {
					}
				}
				_rpCacheDiskLoaded = true;
			}
			catch {
			}
		}
		private void RpSaveCacheLine(string key, RangeProfile c)
		{
			string excludedKey = key;
			// Profiles with no bins are never written, matching the load-time check that rejects
			// them.
			if (string.IsNullOrEmpty(excludedKey) || c == null || c.BinTicks == null || c.BinTicks.Length == 0)
				return;
			var now = DateTime.UtcNow;
			// Throttle: a key saved fewer than ModeInactiveThreshold seconds ago is skipped. The
			// timestamp is set before the write runs, so a failed write still blocks retries until
			// the window passes.
			if (_rpCacheSaveUtc.TryGetValue(excludedKey, out var lastSave) && (now - lastSave).TotalSeconds < ModeInactiveThreshold)
				return;
			_rpCacheSaveUtc[excludedKey] = now;
			var inv = System.Globalization.CultureInfo.InvariantCulture;
			var sb = new StringBuilder(DOM_TAPE_N);
			// Field order here must match the indexes read in RpLoadCacheFromDisk; doubles use the
			// round-trip format so reloaded values compare equal.
			sb.Append(excludedKey).Append('\t').Append(c.StartTicks).Append('\t').Append(c.EndTicks).Append('\t')
				.Append(c.LowPrice.ToString(Res.RoundTripFormat(), inv)).Append('\t').Append(c.HighPrice.ToString(Res.RoundTripFormat(), inv)).Append('\t')
				.Append(c.StartIndex).Append('\t').Append(c.EndIndex).Append('\t').Append(c.TickSize.ToString(Res.RoundTripFormat(), inv)).Append('\t')
				.Append(c.FromTicks).Append('\t').Append(c.ToTicks).Append('\t').Append(c.LastTicks).Append('\t')
				.Append(c.MaxVolume.ToString(Res.RoundTripFormat(), inv)).Append('\t').Append(c.PocPrice.ToString(Res.RoundTripFormat(), inv)).Append('\t')
				.Append(c.BinCount).Append('\t')
				.Append(c.TotalVolume.ToString(Res.RoundTripFormat(), inv)).Append('\t');
			RpAppendCsvLong(sb, c.BinTicks);
			sb.Append('\t');
			RpAppendCsvVol(sb, c.BuyVolumes);
			sb.Append('\t');
			RpAppendCsvVol(sb, c.SellVolumes);
			sb.Append('\t');
			RpAppendCsvVol(sb, c.DeltaVolumes);
			// The line text and path are captured before Task.Run, so the background write does
			// not touch the profile or Symbol later.
			string lineToAppend = sb.ToString();
			string cacheFilePath = RpCachePath();
			// Appends only: the file keeps every saved line, and on load the last line for a key
			// wins. Errors in the background write are swallowed.
			Task.Run(() => {
				try {
					lock (_rpCacheFileLock) {
						string dir = System.IO.Path.GetDirectoryName(cacheFilePath);
						if (!Directory.Exists(dir))
							Directory.CreateDirectory(dir);
						File.AppendAllText(cacheFilePath, lineToAppend + Environment.NewLine);
					}
				}
				catch {
				}
			});
		}
		private void RpLoadOwnedIds()
		{
			if (_rpOwnedLoaded)
				return;
			// Flag is set before the read, so a failed read is not retried here;
			// RpReloadOwnedFromDisk can be called directly to reread.
			_rpOwnedLoaded = true;
			RpReloadOwnedFromDisk();
		}
		private void RpReloadOwnedFromDisk()
		{
			try {
				var blockedItems = new HashSet<string>(StringComparer.Ordinal);
				var fileAnchors = new Dictionary<string, (long, double, long, double)>(StringComparer.Ordinal);
				var fileOriginKey = new Dictionary<string, string>(StringComparer.Ordinal);
				var fileChartId = new Dictionary<string, string>(StringComparer.Ordinal);
				string path = RpOwnedIdsPath();
				if (File.Exists(path)) {
					var inv = System.Globalization.CultureInfo.InvariantCulture;
					foreach (string raw in File.ReadAllLines(path)) {
						string line = raw?.Trim();
						if (string.IsNullOrEmpty(line))
							continue;
						var p = line.Split(new[] { Res.FieldSeparator() }, StringSplitOptions.None);
						// Lines with an empty id or fewer than five fields are ignored; fields six
						// and seven (origin key, chart id) are optional.
						if (string.IsNullOrEmpty(p[0]))
							continue;
						if (p.Length < 5)
							continue;
						try {
							fileAnchors[p[0]] = (long.Parse(p[1], inv), double.Parse(p[2], inv), long.Parse(p[3], inv), double.Parse(p[4], inv));
							blockedItems.Add(p[0]);
							if (p.Length >= 6 && !string.IsNullOrEmpty(p[5]))
								fileOriginKey[p[0]] = p[5];
							if (p.Length >= 7 && !string.IsNullOrEmpty(p[6]))
								fileChartId[p[0]] = p[6];
						}
						catch {
						}
					}
				}
				// Dirty ids keep their in-memory anchors, but only if the file still lists them; a
				// dirty id missing from the file is dropped like any other.
				foreach (var dirty in _rpOwnedDirty) {
					if (blockedItems.Contains(dirty.Key) && _rpOwnedAnchors.TryGetValue(dirty.Key, out var local))
						fileAnchors[dirty.Key] = local;
				}
				// The file is the source of truth for which ids are owned: origin and chart
				// entries for ids with no such field in the file are cleared too.
				_rpOwnedIds.Clear();
				foreach (var id in blockedItems)
					_rpOwnedIds.Add(id);
				_rpOwnedAnchors.Clear();
				foreach (var kvp in fileAnchors)
					_rpOwnedAnchors[kvp.Key] = kvp.Value;
				_rpOwnedOrigin.Clear();
				foreach (var kvp in fileOriginKey)
					_rpOwnedOrigin[kvp.Key] = kvp.Value;
				_rpOwnedChart.Clear();
				foreach (var kvp in fileChartId)
					_rpOwnedChart[kvp.Key] = kvp.Value;
				// Adopted ids and cached drawing objects are pruned to ids still in the file, not
				// rebuilt, so new ids start with no drawing object.
				_rpOwnedAdopted.RemoveWhere(id => !blockedItems.Contains(id));
				var gone = (List<string>)null;
				// Keys are collected first because removing from a dictionary while enumerating
				// its keys throws.
				foreach (var k in _rpOwnedObj.Keys) if (!blockedItems.Contains(k)) (gone ?? (gone = new List<string>())).Add(k);
				if (gone != null) {
					foreach (var k in gone) _rpOwnedObj.Remove(k);
				}
			}
			catch {
			}
		}
		private static string RpBaseId(string key)
		{
			// Strips a '#' suffix: "box1#2" gives "box1". A '#' at position 0 is not treated as a
			// separator, so "#x" is returned unchanged.
			int h = key.IndexOf('#');
			return h > 0 ? key.Substring(0, h) : key;
		}
		private static bool RpAnchorsMatch((long TimeMin, double PriceMin, long TimeMax, double PriceMax) a, long tMin, double pMin, long tMax, double pMax)
		{
			// Price tolerance is 0.1% of the stored price with a 1e-9 floor; for a stored low of
			// 100, pMin must lie within 0.1. Times must each be within 3000000000 of the stored
			// values.
			double tol1 = Math.Max(1e-9, Math.Abs(a.PriceMin) * 0.001), tol2 = Math.Max(1e-9, Math.Abs(a.PriceMax) * 0.001);
			return Math.Abs(a.TimeMin - tMin) <= 3000000000L && Math.Abs(a.TimeMax - tMax) <= 3000000000L && Math.Abs(a.PriceMin - pMin) <= tol1 && Math.Abs(a.PriceMax - pMax) <= tol2;
		}
		private void RpWriteOwnedLineToDisk(string id, long tMin, double pMin, long tMax, double pMax)
		{
			// Missing origin or chart ids fall back to the current values, so a new row always
			// gets all seven fields.
			_rpOwnedOrigin.TryGetValue(id, out var originKey);
			if (string.IsNullOrEmpty(originKey))
				originKey = RpOriginKey();
			_rpOwnedChart.TryGetValue(id, out var chartId);
			if (string.IsNullOrEmpty(chartId))
				chartId = RpChartId();
			try {
				string path = RpOwnedIdsPath();
				var rows = new List<string>();
				if (File.Exists(path)) {
					foreach (string raw in File.ReadAllLines(path)) {
						string line = raw?.Trim();
						if (string.IsNullOrEmpty(line))
							continue;
						int bar = line.IndexOf(Res.FieldSeparator(), StringComparison.Ordinal);
						var ex = bar > 0 ? line.Substring(0, bar) : line;
						// Any existing row for this id is dropped, so each id has at most one row.
						// The id is the text before the first FieldSeparator, or the whole line if there is

						// none.
						if (ex == id)
							continue;
						rows.Add(line);
					}
				}
				var inv = System.Globalization.CultureInfo.InvariantCulture;
				// Appended last, so a rewritten id moves to the end of the file; doubles use the
				// round-trip format.
				rows.Add(id + Res.FieldSeparator() + tMin.ToString(inv) + Res.FieldSeparator() + pMin.ToString(Res.RoundTripFormat(), inv) + Res.FieldSeparator() + tMax.ToString(inv) + Res.FieldSeparator() + pMax.ToString(Res.RoundTripFormat(), inv) + Res.FieldSeparator() + originKey + Res.FieldSeparator() + chartId);
				string dir = Path.GetDirectoryName(path);
				if (!Directory.Exists(dir))
					Directory.CreateDirectory(dir);
				// The whole file is written to a temp file and then moved over the original, so an
				// interrupted write leaves the old file or the temp file, not a truncated owned
				// list.
				string tmp = path + Res.TempFileSuffix();
				File.WriteAllLines(tmp, rows);
				if (File.Exists(path))
					File.Delete(path);
				File.Move(tmp, path);
			}
			catch {
			}
		}
		private void RpDeleteOneBox(string boxId)
		{
			if (string.IsNullOrEmpty(boxId))
				return;
			try {
				var coll = CurrentChart?.Drawings;
				if (coll != null) {
					IDrawing target = null;
					try {
						// The cached drawing object is tried first; only when none is cached are
						// the chart's drawings scanned by id.
						_rpOwnedObj.TryGetValue(boxId, out target);
					}
					catch {
					}
					if (target != null) {
						try {
							coll.Remove(target);
						}
						catch {
						}
					}
					else {
						IReadOnlyCollection<IDrawing> all = null;
						try {
							all = coll.GetAll(Symbol);
						}
						catch {
						}
						string baseId = RpBaseId(boxId);
						if (all != null) {
							foreach (var d in all) {
								if (d == null)
									continue;
								string did;
								try {
									did = d.Id ?? Res.DefaultSymbolName();
								}
								catch {
									continue;
								}
								// Drawings carry the base id without the '#' suffix; only the
								// first match is removed.
								if (did == baseId) {
									try {
										coll.Remove(d);
									}
									catch {
									}
									break;
								}
							}
						}
					}
				}
				// Disk and config removal run even when there is no current chart, so a box can be
				// forgotten without a chart.
				RpRemoveOwnedIdFromDisk(boxId);
				RpWriteBoxCfgLine(boxId, null);
				var cfg = _rpBoxCfg;
				if (cfg != null && cfg.ContainsKey(boxId)) {
					// Copy-on-write: a new dictionary without the id is built and swapped in,
					// matching how _rpBoxCfg is treated as read-only once published.
					var ncfg = new Dictionary<string, BoxConfig>(cfg, StringComparer.Ordinal);
					ncfg.Remove(boxId);
					_rpBoxCfg = ncfg;
				}
			}
			catch {
			}
		}
		private void RpRemoveOwnedIdFromDisk(string id)
		{
			try {
				string path = RpOwnedIdsPath();
				if (!File.Exists(path))
					return;
				var keep = new List<string>();
				foreach (string raw in File.ReadAllLines(path)) {
					string line = raw?.Trim();
					if (string.IsNullOrEmpty(line))
						continue;
					// The id is the text before the first '|', or the whole line when there is
					// none; all other rows are kept in order.
					int bar = line.IndexOf('|');
					var ex = bar > 0 ? line.Substring(0, bar) : line;
					if (ex == id)
						continue;
					keep.Add(line);
				}
				string dir = Path.GetDirectoryName(path);
				if (!Directory.Exists(dir))
					Directory.CreateDirectory(dir);
				string tmp = path + Res.TempFileSuffix();
				File.WriteAllLines(tmp, keep);
				if (File.Exists(path))
					File.Delete(path);
				File.Move(tmp, path);
			}
			catch {
			}
		}
		private void RpDrawButton(Graphics g, Rectangle clip, IChartWindowCoordinatesConverter conv)
		{
			int x = clip.Left + 8;
			// The vertical position comes from the shared quick-button layout, and the counter
			// records that one more quick button was drawn this frame.
			int y = OvQuickBtnY(clip);
			_ovQuickBtnDrawn++;
			var r = new Rectangle(x, y, OvQuickBtnSize, OvQuickBtnSize);
			bool hot = _rpBtnHover;
			DrawGlyphButtonFrame(g, r, hot, _rpArmed);
			Color c = RangeProfileVolumeColor;
			int gx = x + 4, gy = y + 5, boxW = 18, boxH = 16, barX = x + 6;
			// Five bars 3 px apart with widths 4, 8, 13, 9, 5 form a small profile shape; alpha is
			// higher while hovered.
			int[] ws = { 4, 8, 13, 9, 5 };
			int[] alpha = hot ? new[] { 195, 230, 255, 240, 205 } : new[] { 155, 195, 250, 205, 165 };
			using (var dash = new Pen(Color.FromArgb(hot ? 215 : 170, 172, 188, 204), 1f) { DashStyle = DashStyle.Dash })
			using (var line = new Pen(Color.FromArgb(hot ? 235 : 200, 178, 192, 208), 1.2f))
			using (var bar = new SolidBrush(Color.White)) {
				g.DrawRectangle(dash, gx, gy, boxW, boxH);
				g.DrawLine(line, barX - 1, gy + 1, barX - 1, gy + boxH - 1);
				for (int i = 0; i < ws.Length; i++) {
					bar.Color = Color.FromArgb(alpha[i], c.R, c.G, c.B);
					g.FillRectangle(bar, barX, gy + 1 + i * 3, ws[i], 2);
				}
			}
			// The rectangle is stored on every paint, so it always matches the last drawn
			// position.
			_rpBtnRect = r;
			if (_rpArmed) {
				var oldSm = g.SmoothingMode;
				g.SmoothingMode = SmoothingMode.AntiAlias;
				using (var rp = OvRoundedPath(new RectangleF(r.X - 2, r.Y - 2, r.Width + 4, r.Height + 4), 8f))
				using (var ringPen = new Pen(Color.FromArgb(235, 120, 200, 190), 2f))
					g.DrawPath(ringPen, rp);
				g.SmoothingMode = oldSm;
				// The armed hint is hidden while dragging; the failure hint below is drawn at the
				// same spot and so paints over it.
				if (!_rpDragging) {
					var fH = OvFont(false, 8f, false);
					using (var b2 = new SolidBrush(Color.FromArgb(235, 150, 210, 200)))
						g.DrawString(Res.RangeProfileArmedHint(), fH, b2, x + OvQuickBtnSize + 6, y + 6);
				}
			}
			// The failure hint stays for 4 seconds after _rpBtnFailUtc is set.
			if ((DateTime.UtcNow - _rpBtnFailUtc).TotalSeconds < 4) {
				var fF = OvFont(false, 8f, false);
				using (var b3 = new SolidBrush(Color.FromArgb(235, 235, 180, 90)))
					g.DrawString(Res.RangeProfileFailedHint(), fF, b3, x + OvQuickBtnSize + 6, y + 6);
			}
		}
	}
}
