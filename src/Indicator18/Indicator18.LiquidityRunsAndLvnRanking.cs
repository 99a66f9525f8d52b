/*
 * Draws two chart overlays and handles a click on the overlay legend toggle. The first overlay
 * draws liquidity runs as boxes with arrows and labels, plus optional dotted level lines. The
 * second ranks low-volume nodes found in the session volume profile. The LVN path goes from
 * DrawLvnRankingIfEnabled to RebuildLvnRankNodesIfStale, which runs PeakFinder.FindPeaks and then,
 * if lifecycle is on, UpdateLvnLifecycle; drawing then reads the rebuilt _lvnRankNodes. The
 * session profile is copied under _klSessionVpLock and the runs under _lrLock, and
 * EnsurePtBarPriceLookup is called before any AdvanceLevelLife or LevelLifeTol use.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.Linq;
using TradingPlatform.BusinessLayer;
using TradingPlatform.BusinessLayer.Chart;

namespace Indicator18;

public sealed partial class Indicator18 : Indicator, IVolumeAnalysisIndicator, Contracts.IIndicatorHost
{
	#region Parameters
	
    [InputParameter("Execution strength gauge", 997, -2147483648.0, 2147483647.0, 0.01, 2)]
    public bool ExecStrengthEnabled = false;
    [InputParameter("Level lifecycle (naked levels end on touch)", 1018, -2147483648.0, 2147483647.0, 0.01, 2)]
    public bool LevelLifecycleEnabled = false;
    [InputParameter("LVN strength ranking", 1003, -2147483648.0, 2147483647.0, 0.01, 2)]
    public bool LvnRankingEnabled = false;
    [InputParameter("LVN max lines", 1004, -2147483648.0, 2147483647.0, 0.01, 2)]
    public int LvnMaxRender = 6;
    [InputParameter("LVN low-volume pct max", 1005, -2147483648.0, 2147483647.0, 0.01, 2)]
    public double LvnLeanVolPctMax = 15.0;
    [InputParameter("LVN min valley depth", 1006, -2147483648.0, 2147483647.0, 0.01, 2)]
    public double LvnLeanMinValleyDepth = 0.3;
    [InputParameter("LVN display style", 1032, -2147483648.0, 2147483647.0, 0.01, 2, new object[] { "Line", 0, "Zone (width = uncertainty)", 1 })]
    public int LvnDisplayStyle = 0;
    [InputParameter("LVN show strength score (0-100)", 1033, -2147483648.0, 2147483647.0, 0.01, 2)]
    public bool LvnShowScore = true;
    /// <summary>
    /// Passed to FindPeaks as its window in ticks; the parameter range keeps it between 2 and 40.
    /// </summary>
    [InputParameter("LVN detect window ticks (2-40)", 1034, 2.0, 40.0, 1.0, 0)]
    public int LvnRankWindowTicks = 8;
    /// <summary>
    /// This and the 2-star threshold below are handed to ClassifyStrength by LvnStarGrade to pick
    /// the star grade shown in each label.
    /// </summary>
    [InputParameter("LVN 3-star threshold (0.5-0.95)", 1035, 0.5, 0.95, 0.05, 2)]
    public double LvnStar3Threshold = 0.8;
    [InputParameter("LVN 2-star threshold (0.3-0.9)", 1036, 0.3, 0.9, 0.05, 2)]
    public double LvnStar2Threshold = 0.6;
    [InputParameter("LVN line color", 1037, -2147483648.0, 2147483647.0, 0.01, 2)]
    public System.Drawing.Color LvnLineColor = System.Drawing.Color.FromArgb(255, 0, 190, 255);
    [InputParameter("LVN label color", 1038, -2147483648.0, 2147483647.0, 0.01, 2)]
    public System.Drawing.Color LvnLabelColor = System.Drawing.Color.FromArgb(255, 120, 225, 255);
    [InputParameter("LiquidityRun enabled (liquidity sweep / stop-run)", 925, -2147483648.0, 2147483647.0, 0.01, 2)]
    public bool LiquidityRunEnabled = false;
    [InputParameter("LiquidityRun show legend (label decode)", 933, -2147483648.0, 2147483647.0, 0.01, 2)]
    public bool LiquidityRunShowLegend = false;
    /// <summary>
    /// Session volume profile keyed by a long price key; the ranking reads it only as an array
    /// snapshot taken under _klSessionVpLock.
    /// </summary>
    private readonly Dictionary<long, double> _klSessionVp = new Dictionary<long, double>();
    /// <summary>
    /// When this date maps to an x inside the chart, LVN lines start there instead of at the left
    /// edge.
    /// </summary>
    private DateTime _klSessionVpDate = DateTime.MinValue;
    private readonly object _klSessionVpLock = new object();
    #endregion

	#region LVN ranking state
	/// <summary>
	/// Rebuilt output read by the LVN draw loop; Broken is true for lifecycle nodes whose dwf is
	/// set.
	/// </summary>
	private readonly List<(double Price, double Score, bool Broken)> _lvnRankNodes = new List<(double Price, double Score, bool Broken)>();
	/// <summary>
	/// Time of the last rebuild, used to throttle rebuilds to one per 250 ms.
	/// </summary>
	private DateTime _lvnRankBuiltUtc = DateTime.MinValue;
	#endregion
	#region LVN lifecycle
	/// <summary>
	/// Lifecycle nodes that persist across rebuilds, unlike _lvnRankNodes, which is cleared every
	/// rebuild.
	/// </summary>
	private readonly List<LvnLifeNode> _lvnLife = new List<LvnLifeNode>();
	/// <summary>
	/// Flipped by OlHandleLegendClick.
	/// </summary>
	private bool _olCollapsed;
	#endregion
	#region LiquidityRun overlay
	/// <summary>
	/// Draws each liquidity run for the current symbol as a filled box with an arrow and a label,
	/// plus a dotted level line for filled runs with a positive Commission value. Any drawing
	/// exception ends the overlay silently for that frame.
	/// </summary>
	private void DrawLiquidityRuns(Graphics g, TradingPlatform.BusinessLayer.Chart.IChartWindow chartWindow)
	{
		if (!IsModuleActive(LiquidityRunEnabled, Trading.ComponentRegistry.ComponentRule.Level3)) return;
		if (g == null || chartWindow == null || chartWindow.CoordinatesConverter == null) return;
		List<App.Planning.OrderInfo> sn = new List<App.Planning.OrderInfo>();
		string jv = Symbol?.Name;
		// Copies runs under the lock so drawing does not hold _lrLock; a run whose Comment is set
		// and differs from the symbol name is skipped, while a null Comment passes.
		lock (_lrLock)
		{
			int xo = _liquidityRuns.Count;
			// Only the last MetaorderDefaultMaxDurSec entries are scanned; with 500 runs and a
			// value of 300, indices 200 to 499 are read.
			int lfFrom = Math.Max(0, xo - MetaorderDefaultMaxDurSec);
			for (int i = lfFrom; i < xo; i++)
			{
				App.Planning.OrderInfo r = _liquidityRuns[i];
				if (r.Comment != null && jv != null && r.Comment != jv) continue;
				sn.Add(r);
			}
		}
		if (sn.Count == 0) return;
		try
		{
			TradingPlatform.BusinessLayer.Chart.IChartWindowCoordinatesConverter cv = chartWindow.CoordinatesConverter;
			System.Drawing.Rectangle cv1 = chartWindow.ClientRectangle;
			bool ks = LevelLifecycleEnabled;
			double pw = 0.0;
			if (ks)
			{
				EnsurePtBarPriceLookup();
				pw = LevelLifeTol();
			}
			System.Drawing.Font ci = OvFont(false, 8f, true, false);
			List<System.Drawing.RectangleF> bq = new List<System.Drawing.RectangleF>();
			foreach (App.Planning.OrderInfo r in sn)
			{
				float rx = (float)cv.GetChartX(r.OpenTime);
				float ro = (float)cv.GetChartX(r.CloseTime);
				float my = (float)cv.GetChartY(r.EntryPrice);
				float tu = (float)cv.GetChartY(r.ExitPrice);
				float qg = Math.Min(rx, ro), rh = Math.Max(rx, ro);
				// Runs starting right of the visible area are skipped.
				if (qg > (float)cv1.Width)
					continue;
				bool vpzFullyPast = rh < 0f;
				// A run wholly left of the chart is kept only when lifecycle is on and it has a
				// level, so its level line can still reach into view.
				if (vpzFullyPast && !(ks && r.IsFilled && r.Commission > 0.0)) continue;
				float tv = rh - qg;
				// Minimum 4 px box width, centred on the original left edge: a 1 px box becomes 4
				// px starting 2 px further left.
				if (tv < 4f) { qg -= 2f; tv = 4f; }
				float hg = Math.Min(my, tu), uf = Math.Max(my, tu);
				float he = uf - hg; if (he < 3f) { hg -= 1.5f; he = 3f; }
				// A positive quantity draws green; zero or negative draws red.
				bool ke = r.Quantity > 0;
				System.Drawing.Color fj = ke ? System.Drawing.Color.FromArgb(255, 80, 210, 130) : System.Drawing.Color.FromArgb(255, 235, 95, 95);
				if (!vpzFullyPast)
				{
					using (System.Drawing.SolidBrush ek = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(55, fj.R, fj.G, fj.B)))
					using (System.Drawing.Pen xg = new System.Drawing.Pen(System.Drawing.Color.FromArgb(210, fj.R, fj.G, fj.B), 1.4f))
					using (System.Drawing.Pen sp = new System.Drawing.Pen(System.Drawing.Color.FromArgb(235, fj.R, fj.G, fj.B), 2.2f))
					{
						sp.EndCap = System.Drawing.Drawing2D.LineCap.ArrowAnchor;
						g.FillRectangle(ek, qg, hg, tv, he);
						g.DrawRectangle(xg, qg, hg, tv, he);
						g.DrawLine(sp, rx, my, ro, tu);
					}
				}
				if (r.IsFilled && r.Commission > 0.0)
				{
					float lq = (float)cv.GetChartY(r.Commission);
					float vx = rh + 30f;
					int lw = 180;
					bool pp = true;
					if (ks)
					{
						// Lifecycle state is created lazily on the run, so its progress carries
						// over between frames.
						LevelLifeState sp = (r.Handle ?? (r.Handle = new LevelLifeState()));
						AdvanceLevelLife(r.Commission, r.CloseTime.Ticks, false, pw, sp);
						// If the state's a field stays zero, the line runs to the right edge. Once
						// the current tick passes LevelLifeFadeUntilTk of it, the line is hidden.
						// Otherwise it stops at that tick's x with alpha 80 instead of 180.
						if (sp.a == 0L) vx = cv1.Right;
						else if (LevelLifeNowTk() > LevelLifeFadeUntilTk(sp.a)) pp = false;
						else { try { vx = (float)cv.GetChartX(new DateTime(sp.a, DateTimeKind.Utc)); } catch { } lw = 80; }
					}
					if (pp && vx > qg)
					{
						using (System.Drawing.Pen ul = new System.Drawing.Pen(System.Drawing.Color.FromArgb(lw, fj.R, fj.G, fj.B), 1f))
						{
							ul.DashStyle = System.Drawing.Drawing2D.DashStyle.Dot;
							g.DrawLine(ul, qg, lq, vx, lq);
						}
					}
				}
				if (vpzFullyPast) continue;
				string de = Resources.TextResources.adf() + (ke ? Resources.TextResources.fd() : Resources.TextResources.fD()) + Resources.TextResources.cA() + r.Side + Resources.TextResources.adG() + r.Leverage + (r.IsFilled ? Resources.TextResources.adg() : Resources.TextResources.DefaultSymbolName());
				System.Drawing.SizeF sz = g.MeasureString(de, ci);
				float pa = ro + 4f;
				// Positive-quantity labels sit above the exit point and others below it; the next
				// two checks flip the side if the label would leave the chart.
				float gd = ke ? (tu - sz.Height - 6f) : (tu + 6f);
				if (gd < cv1.Top + 2) gd = tu + 6f;
				if (gd + sz.Height > cv1.Bottom - 2) gd = tu - sz.Height - 6f;
				System.Drawing.RectangleF be = new System.Drawing.RectangleF(pa - 2f, gd - 1f, sz.Width + 4f, sz.Height + 2f);
				// Up to 24 tries push the label down by its height plus 3 px until it clears
				// earlier labels; the increment expression rebuilds the rectangle after each move.
				for (int a = 0; a++ < 24; be = new System.Drawing.RectangleF(pa - 2f, gd - 1f, sz.Width + 4f, sz.Height + 2f))
				{
					bool xe = false;
					foreach (System.Drawing.RectangleF o in bq) if (be.IntersectsWith(o)) { xe = true; break; }
					if (!xe) break;
					gd += sz.Height + 3f;
				}
				// Placed rectangles accumulate so later labels avoid earlier ones.
				bq.Add(be);
				using (System.Drawing.SolidBrush xf = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(210, 19, LifecycleLookback, SwingLegLookback)))
				using (System.Drawing.SolidBrush gf = new System.Drawing.SolidBrush(fj))
				{
					g.FillRectangle(xf, be.X, be.Y, be.Width, be.Height);
					g.DrawString(de, ci, gf, pa, gd);
				}
			}
			if (LiquidityRunShowLegend)
			{
				string rg = Resources.TextResources.adH();
				string hh = Resources.TextResources.adh() + (ks ? Resources.TextResources.adI() : Resources.TextResources.DefaultSymbolName());
				System.Drawing.SizeF sa = g.MeasureString(rg, ci);
				System.Drawing.SizeF pb = g.MeasureString(hh, ci);
				float qh = Math.Max(sa.Width, pb.Width) + 14f;
				float ii = sa.Height + pb.Height + 9f;
				float ij = cv1.Left + 8f;
				// The legend is lifted 72 px while the execution strength gauge is active, and
				// also above the reserved bottom strip.
				float ik = (IsModuleActive(ExecStrengthEnabled, Trading.ComponentRegistry.ComponentRule.Level13) ? 72f : 0f);
				float il = cv1.Bottom - (ii + 8f + ik + BottomStripReservedHeight());
				using (System.Drawing.SolidBrush ja = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(225, 19, LifecycleLookback, SwingLegLookback)))
				using (System.Drawing.Pen abn = new System.Drawing.Pen(System.Drawing.Color.FromArgb(110, 235, 95, 95), 1f))
				using (System.Drawing.SolidBrush qa = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(225, 205, 210, 215)))
				{
					g.FillRectangle(ja, ij, il, qh, ii);
					g.DrawRectangle(abn, ij, il, qh, ii);
					g.DrawString(rg, ci, qa, ij + 7f, il + 4f);
					g.DrawString(hh, ci, qa, ij + 7f, il + 4f + sa.Height);
				}
			}
		}
		catch { }
	}
	#endregion
	#region LVN strength ranking
	/// <summary>
	/// Throttled rebuild of _lvnRankNodes from a sorted snapshot of the session profile.
	/// </summary>
	private void RebuildLvnRankNodesIfStale()
	{
		// A call within 250 ms of the last rebuild keeps the previous nodes.
		if ((DateTime.UtcNow - _lvnRankBuiltUtc).TotalMilliseconds < 250) return;
		_lvnRankBuiltUtc = DateTime.UtcNow;
		// The list is cleared before the snapshot, so every early return below leaves no nodes to
		// draw.
		_lvnRankNodes.Clear();
		KeyValuePair<long, double>[] kv;
		try { lock (_klSessionVpLock) kv = _klSessionVp.ToArray(); }
		catch { return; }
		int num = kv.Length;
		// Fewer than 5 profile rows yields no nodes.
		if (num < 5) return;
		// Sorted by key so FindPeaks receives prices in ascending order.
		Array.Sort(kv, (a, q) => a.Key.CompareTo(q.Key));
		long[] vb = new long[num];
		double[] pv = new double[num];
		for (int a = 0; a < num; a++) { vb[a] = kv[a].Key; pv[a] = kv[a].Value; }
		double tick = KeyLevelsTickSize();
		// Clamped to 1..20: LvnMaxRender 30 gives 20, and 0 gives 1.
		int mxp = Math.Max(1, Math.Min(20, LvnMaxRender));
		// Merge distance is four ticks; a tick of 0.25 gives 1.0.
		double merge = tick * 4.0;
		List<App.Licensing.LvnCluster> raw = App.Licensing.PeakFinder.FindPeaks(vb, pv, num, tick, LvnLeanVolPctMax, LvnLeanMinValleyDepth, LvnRankWindowTicks, mxp);
		if (raw.Count == 0) return;
		var sel = new List<(double Price, double Score)>(raw.Count);
		foreach (var r in raw) sel.Add((r.Price, r.Strength));
		// Without lifecycle, every found node goes straight in as unbroken.
		if (!LevelLifecycleEnabled) { foreach (var n in sel) _lvnRankNodes.Add((n.Price, n.Score, false)); return; }
		UpdateLvnLifecycle(sel, merge, mxp);
	}
	/// <summary>
	/// Matches fresh peaks to persisted nodes, advances each node's lifecycle, drops faded nodes,
	/// enforces a cap, then appends every survivor to _lvnRankNodes.
	/// </summary>
	private void UpdateLvnLifecycle(List<(double Price, double Score)> sel, double mergeDist, int maxRender)
	{
		EnsurePtBarPriceLookup();
		long tk = LevelLifeNowTk();
		double pw = LevelLifeTol();
		// Sized to the node count before this pass, so nodes appended below are neither marked
		// matched nor counted as missed.
		bool[] matched = new bool[_lvnLife.Count];
		foreach (var n in sel)
		{
			int idx = -1;
			// The first existing node within mergeDist takes the match.
			for (int i = 0; i < _lvnLife.Count; i++) if (Math.Abs(_lvnLife[i].A - n.Price) < mergeDist) { idx = i; break; }
			// A match refreshes the score and resets the miss count in dwe; if dwf is set while
			// dwg.a is still zero, dwf is cleared, which re-arms the node.
			if (idx >= 0) { var e = _lvnLife[idx]; e.a = n.Score; e.dwe = 0; if (e.dwf > 0 && e.dwg.a == 0L) e.dwf = 0L; if (idx < matched.Length) matched[idx] = true; }
			else _lvnLife.Add(new LvnLifeNode { A = n.Price, a = n.Score, dwd = tk });
		}
		// Reverse order keeps RemoveAt from shifting nodes not yet visited.
		for (int i = _lvnLife.Count - 1; i >= 0; i--)
		{
			var e = _lvnLife[i];
			if (i < matched.Length && !matched[i]) e.dwe++;
			// While dwf is zero, the level is advanced. A nonzero dwg.a is copied into dwf;
			// otherwise more than SwingLegLookback consecutive misses set dwf to the current tick.
			if (e.dwf == 0L)
			{
				AdvanceLevelLife(e.A, e.dwd, true, pw, e.dwg);
				if (e.dwg.a != 0L) e.dwf = e.dwg.a;
				else if (e.dwe > SwingLegLookback) e.dwf = tk;
			}
			// Nodes are removed once the current tick passes the fade window for dwf.
			if (e.dwf > 0 && tk > LevelLifeFadeUntilTk(e.dwf)) _lvnLife.RemoveAt(i);
		}
		// Cap is twice maxRender, e.g. 12 for the default of 6.
		int cap = maxRender * 2;
		while (_lvnLife.Count > cap)
		{
			int dtO = -1; double lowest = double.MaxValue;
			// Unset nodes get 100 added, so a set node goes first: a set node at 0.9 scores 0.9
			// and an unset one at 0.2 scores 100.2.
			for (int i = 0; i < _lvnLife.Count; i++) { double check = _lvnLife[i].a + (_lvnLife[i].dwf > 0 ? 0.0 : 100.0); if (check < lowest) { lowest = check; dtO = i; } }
			if (dtO < 0) break;
			_lvnLife.RemoveAt(dtO);
		}
		foreach (var e in _lvnLife) _lvnRankNodes.Add((e.A, e.a, e.dwf > 0));
	}
	private string LvnStarGrade(double s) => App.Licensing.PeakFinder.ClassifyStrength(s, LvnStar2Threshold, LvnStar3Threshold);
	/// <summary>
	/// Draws each ranked LVN as a dashed line with a star-grade label at the right edge, and adds a
	/// shaded zone when display style is 1.
	/// </summary>
	private void DrawLvnRankingIfEnabled(Graphics g, TradingPlatform.BusinessLayer.Chart.IChartWindow chartWindow)
	{
		if (g == null || chartWindow == null || chartWindow.CoordinatesConverter == null) return;
		if (!LvnRankingEnabled) return;
		if (!IsModuleActive(LvnRankingEnabled, Trading.ComponentRegistry.ComponentRule.Level15)) return;
		RebuildLvnRankNodesIfStale();
		if (_lvnRankNodes.Count == 0) return;
		Rectangle clientRectangle = chartWindow.ClientRectangle;
		// Charts 120 px or smaller in either dimension get no LVN overlay.
		if (clientRectangle.Width <= 120 || clientRectangle.Height <= 120) return;
		TradingPlatform.BusinessLayer.Chart.IChartWindowCoordinatesConverter cv = chartWindow.CoordinatesConverter;
		try
		{
			System.Drawing.Font font = OvFont(false, 8f, true, false);
			using (SolidBrush labelBg = new SolidBrush(System.Drawing.Color.FromArgb(185, 10, 16, 22)))
			using (SolidBrush labelFg = new SolidBrush(LvnLabelColor))
			{
				float xAnchor = clientRectangle.Left;
				// The session date anchors lines only when its x falls between the left edge and
				// 90 px before the right edge.
				try { if (_klSessionVpDate > DateTime.MinValue) { float ax = (float)cv.GetChartX(_klSessionVpDate); if (ax > clientRectangle.Left && ax < clientRectangle.Right - 90) xAnchor = ax; } } catch { }
				foreach (var (Price, Score, Broken) in _lvnRankNodes)
				{
					int pixelY;
					try { pixelY = (int)cv.GetChartY(Price); }
					catch { continue; }
					if (pixelY < clientRectangle.Top - 4 || pixelY > clientRectangle.Bottom + 4) continue;
					// Score sets alpha and width: 0.5 gives alpha 175 and width 1.75; broken
					// halves the alpha to 87, with a floor of 35.
					int brightness = 120 + (int)(Score * 110.0);
					float thickness = 1f + (float)(Score * 1.5);
					if (Broken) brightness = Math.Max(35, brightness / 2);
					string labelText = Resources.TextResources.adi() + LvnStarGrade(Score) + (LvnShowScore ? (Resources.TextResources.cA() + Math.Round(Score * 100.0).ToString(Resources.TextResources.aF())) : Resources.TextResources.DefaultSymbolName());
					Color mime = LvnLineColor;
					if (LvnDisplayStyle == 1)
					{
						double pixelPitch = KeyLevelsTickSize();
						// Zone half-height shrinks with score: 1 gives one tick, 0 gives four, and
						// 0.5 gives 2.5 ticks of KeyLevelsTickSize.
						double uncertTicks = (1.0 + (1.0 - Score) * 3.0) * pixelPitch;
						int zoneTopPixelY, zonePixelBottomY;
						try { zoneTopPixelY = (int)cv.GetChartY(Price + uncertTicks); zonePixelBottomY = (int)cv.GetChartY(Price - uncertTicks); }
						catch { zoneTopPixelY = pixelY - 3; zonePixelBottomY = pixelY + 3; }
						// Ordered so the height is positive, since chart y grows downward.
						if (zonePixelBottomY < zoneTopPixelY) { int swp = zoneTopPixelY; zoneTopPixelY = zonePixelBottomY; zonePixelBottomY = swp; }
						using (SolidBrush zoneBrush = new SolidBrush(Color.FromArgb(Math.Max(10, brightness / 5), mime.R, mime.G, mime.B)))
							g.FillRectangle(zoneBrush, xAnchor, zoneTopPixelY, Math.Max(1, clientRectangle.Right - 70 - (int)xAnchor), Math.Max(2, zonePixelBottomY - zoneTopPixelY));
					}
					using (Pen mteZone = new Pen(Color.FromArgb(brightness, mime.R, mime.G, mime.B), thickness))
					{
						// Broken nodes draw dotted and live ones dashed; lines stop 70 px short of
						// the right edge, leaving room for the label.
						mteZone.DashStyle = (Broken ? System.Drawing.Drawing2D.DashStyle.Dot : System.Drawing.Drawing2D.DashStyle.Dash);
						g.DrawLine(mteZone, xAnchor, pixelY, clientRectangle.Right - 70, pixelY);
					}
					SizeF textSize = g.MeasureString(labelText, font);
					float xAnchorPriceLabel = clientRectangle.Right - textSize.Width - 6f;
					float pixelYY = pixelY - textSize.Height / 2f;
					g.FillRectangle(labelBg, xAnchorPriceLabel - 2f, pixelYY, textSize.Width + 4f, textSize.Height);
					// Broken labels get a dimmed brush at alpha 120; otherwise the brush is null
					// and labelFg is used.
					using (SolidBrush broken = (Broken ? new SolidBrush(Color.FromArgb(120, LvnLabelColor.R, LvnLabelColor.G, LvnLabelColor.B)) : null))
						g.DrawString(labelText, font, broken ?? labelFg, xAnchorPriceLabel, pixelYY);
				}
			}
		}
		catch { }
	}
	#endregion

	/// <summary>
	/// Returns true and marks the event handled only for a click inside a non-empty toggle
	/// rectangle. It then flips collapse and redraws; any exception, a null event, or the legend
	/// being off gives false.
	/// </summary>
	internal bool OlHandleLegendClick(TradingPlatform.BusinessLayer.Chart.ChartMouseNativeEventArgs e)
	{
		try
		{
			if (e == null || !OverlayLegendEnabled) return false;
			Rectangle tog = _olToggleRect;
			if (tog.Width > 0 && tog.Contains(e.X, e.Y)) { _olCollapsed = !_olCollapsed; e.Handled = true; OvRedraw(e); return true; }
		}
		catch { }
		return false;
	}
}
