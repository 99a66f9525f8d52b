/*
 * Builds, caches and draws volume profiles for the most recent completed main sessions, and
 * publishes the newest one's value-area levels for other readers. VtDrawAutoPrevProfiles runs once
 * per paint phase. It collects session windows through VtMainSessionUtc, reuses or builds a
 * RangeProfile per session and renders each one. In phase 1 it also draws extended level lines,
 * fills the VAH/VAL/POC list behind _domVaPub and runs the touch marks through TvchRecompute and
 * TvchDraw; in phase 0 it writes the header texts. The VtQp members read and change the
 * session-level settings, and VtQpRebuildProfile bumps _vtCfgGen, which empties the profile cache
 * on the next draw.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using TradingPlatform.BusinessLayer;
using TradingPlatform.BusinessLayer.Chart;

namespace Indicator18
{
	public sealed partial class Indicator18 : global::TradingPlatform.BusinessLayer.Indicator, global::TradingPlatform.BusinessLayer.IVolumeAnalysisIndicator, global::Contracts.IIndicatorHost
	{
		/// <summary>
		/// Set only around the RenderRangeProfile call for a hovered profile that is not showing
		/// chips, and reset to false in a finally block.
		/// </summary>
		private bool _rpGripForce;
		/// <summary>
		/// _tvchBarCount, together with _tvchCalcUtc, throttles TvchRecompute. _vtAutoGen is the
		/// value of _vtCfgGen at the last cache reset.
		/// </summary>
		private int _tvchBarCount, _vtAutoGen;
		private DateTime _tvchCalcUtc;
		private string _tvchDiag, _vtAutoDiag, _vtAutoProfileTxt, _vtAutoWarnTxt, _vtAutoWindowTxt;
		/// <summary>
		/// Rebuilt by TvchRecompute from the detector's marks and read only by TvchDraw.
		/// </summary>
		private readonly List<AlertState> _tvchMarks = new List<AlertState>();
		/// <summary>
		/// Parallel to _vaAccTg: a level price in ticks and its tag share an index. Cleared at the
		/// first profile of each phase-1 pass.
		/// </summary>
		private readonly List<long> _vaAccTk = new List<long>();
		private readonly List<string> _vaAccTg = new List<string>();
		/// <summary>
		/// Keyed "AutoPP_" plus the session open ticks. A null value records a profile that could
		/// not be built.
		/// </summary>
		private readonly Dictionary<string, object> _vtAutoCache = new Dictionary<string, object>();
		/// <summary>
		/// Time at which a key was cached with no volume; after 5 seconds the entry is dropped so
		/// the profile is built again.
		/// </summary>
		private readonly Dictionary<string, DateTime> _vtAutoMissUtc = new Dictionary<string, DateTime>();
		private readonly Dictionary<string, string> _vtAutoLabel = new Dictionary<string, string>();
		/// <summary>
		/// The first three hold the newest profile's levels in ticks. The _vtVpSig fields are the
		/// start, end and built ticks of the profile copied into _vtVpSnap, so the copy is redone
		/// only when one of them changes.
		/// </summary>
		private long _vtAutoPocPt, _vtAutoVahPt, _vtAutoValPt, _vtVpSigBuilt, _vtVpSigT0, _vtVpSigT1;
		private double _vtAutoTick;
		private LevelSnapshot _vtLevelSnap;
		private ProfileBlock _vtVpSnap;
		/// <summary>
		/// Tries utc's own date and then the date before, because a session opened on the previous
		/// date can still be running at utc. The match is half-open: open &lt;= utc &lt; close.
		/// Returns false with MinValue outputs when neither day matches or VtMainSessionUtc throws.
		/// </summary>
		private bool VtSessionDateOf(DateTime utc, out DateTime sessionDate, out DateTime openUtc, out DateTime closeUtc)
		{
			sessionDate = DateTime.MinValue;
			DateTime dateTime;
			closeUtc = (openUtc = (dateTime = DateTime.MinValue));
			try
			{
				int num = 0;
				while (num <= 1)
				{
					dateTime = utc.Date;
					DateTime sessionDate2 = dateTime.AddDays(-num);
					if (VtMainSessionUtc(sessionDate2, out var openUtc2, out var closeUtc2) && utc >= openUtc2 && utc < closeUtc2)
					{
						sessionDate = sessionDate2;
						openUtc = openUtc2;
						closeUtc = closeUtc2;
						return true;
					}
					num++;
				}
			}
			catch
			{
			}
			return false;
		}

		/// <summary>
		/// Assigned a new LevelSnapshot only when a level, the tick size or a label changes, so an
		/// unchanged reference means unchanged levels.
		/// </summary>
		internal LevelSnapshot VtLevels
		{
			get
			{
				return _vtLevelSnap;
			}
		}

		internal ProfileBlock VtVolProfile
		{
			get
			{
				return _vtVpSnap;
			}
		}

		/// <summary>
		/// Skips phase 1. It shades from the running session's open up to the current time from
		/// LevelLifeNowTk and dashes the open. It then marks only the first session opening after
		/// now, looking up to five days ahead.
		/// </summary>
		private void VtDrawSessionFrame(Graphics g, IChartWindow chartWindow, int phase)
		{
			if (phase == 1)
			{
				return;
			}
			ChartContext context = default;
			context.Converter = chartWindow?.CoordinatesConverter;
			if (g == null || context.Converter == null)
			{
				return;
			}
			try
			{
				Rectangle clientRectangle = chartWindow.ClientRectangle;
				// A non-positive value means there is no current time, so nothing is drawn.
				long num = LevelLifeNowTk();
				if (num <= 0)
				{
					return;
				}
				DateTime utc = new DateTime(num, DateTimeKind.Utc);
				Color color = Color.FromArgb(150, 172, 194);
				if (VtSessionDateOf(utc, out var _, out var openUtc, out var _))
				{
					float x = ChartXOf(openUtc, ref context);
					float x2 = ChartXOf(utc, ref context);
					if (!float.IsNaN(x) && !float.IsNaN(x2) && x2 > x)
					{
						// The shade is clamped to the client rectangle and skipped when it is 1 px
						// wide or less.
						float num2 = Math.Max(x, (float)clientRectangle.Left);
						float num3 = Math.Min(x2, (float)clientRectangle.Right);
						if (num3 - num2 > 1f)
						{
							g.FillRectangle(FpBrush(Color.FromArgb(DomSvaDiskCap, color.R, color.G, color.B)), num2, clientRectangle.Top, num3 - num2, Math.Max(1, clientRectangle.Height));
						}
						if (x >= (float)clientRectangle.Left && x <= (float)clientRectangle.Right)
						{
							g.DrawLine(FpPen(Color.FromArgb(150, color.R, color.G, color.B), 1f, DashStyle.Dash), x, clientRectangle.Top, x, clientRectangle.Bottom);
						}
					}
				}
				// Starts at i = 0 because today's session may still open later than now.
				for (int i = 0; i <= 5; i++)
				{
					DateTime dateTime = utc.Date;
					DateTime sessionDate = dateTime.AddDays(i);
					if (!VtMainSessionUtc(sessionDate, out var openUtc2, out var _))
					{
						continue;
					}
					if (openUtc2 <= utc)
					{
						continue;
					}
					float num4 = ChartXOf(openUtc2, ref context);
					// Later opens lie further right, so once one falls outside the visible span no
					// later one can be drawn.
					if (float.IsNaN(num4) || num4 <= (float)clientRectangle.Left || num4 > (float)clientRectangle.Right)
					{
						break;
					}
					g.DrawLine(FpPen(Color.FromArgb(80, color.R, color.G, color.B), 1f, DashStyle.Dot), num4, clientRectangle.Top, num4, clientRectangle.Bottom);
					Font font = OvFont(false, 7.5f, true, false);
					SizeF sizeF = FpMeasure(g, "наступний відкр", font);
					float num5 = num4 + 3f;
					float y = (float)clientRectangle.Top + (float)OlTopReservedHeight(clientRectangle) + 4f;
					// When the label would overlap _tmRect horizontally, it moves to end 4 px left
					// of _tmRect, unless that would cross the client left edge.
					if (_tmRect.Width > 0 && num5 < (float)_tmRect.Right && num5 + sizeF.Width > (float)_tmRect.Left)
					{
						float num6 = (float)_tmRect.Left - sizeF.Width - 4f;
						if (num6 > (float)clientRectangle.Left)
						{
							num5 = num6;
						}
					}
					// The label is drawn only if it fits before the right edge. Either way the
					// loop ends after the first upcoming open.
					if (num5 + sizeF.Width < (float)clientRectangle.Right)
					{
						g.FillRectangle(FpBrush(Color.FromArgb(190, 8, 13, TG_TRAIL_N)), num5 - 1f, y, sizeF.Width + 3f, sizeF.Height);
						g.DrawString("наступний відкр", font, FpBrush(Color.FromArgb(170, color.R, color.G, color.B)), num5, y);
					}
					break;
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// Each early return leaves its reason in _vtAutoDiag. hitSink receives one rectangle per
		/// drawn profile in phase 1, and chipSink is passed only for the highlighted profile.
		/// </summary>
		internal void VtDrawAutoPrevProfiles(Graphics g, IChartWindow chartWindow, int phase, List<(RectangleF Rect, string Id)> hitSink, List<(Rectangle Rect, byte Col, string Id)> chipSink)
		{
			if (!IsModuleActive(true, global::Trading.ComponentRegistry.ComponentRule.Level16))
			{
				_vtAutoDiag = "вимкнено ввімкн. панель";
				return;
			}
			SessionSettings settings = VtConfig();
			if (settings == null || !settings.Enabled() || !settings.AutoProfile())
			{
				Indicator18 indicator = this;
				string vtAutoDiag = ((settings == null) ? "конфіг/платформа недоступні" : (settings.Enabled() ? "вимкнено (Авто−профіль=OFF)" : "вимкнено (Увімкнено=OFF)"));
				indicator._vtAutoDiag = vtAutoDiag;
				return;
			}
			IChartWindowCoordinatesConverter converter = chartWindow?.CoordinatesConverter;
			if (g == null || converter == null)
			{
				_vtAutoDiag = "немає chart window/converter";
				return;
			}
			// Called in every phase; VtDrawSessionFrame itself ignores phase 1.
			VtDrawSessionFrame(g, chartWindow, phase);
			double num;
			try
			{
				num = base.Symbol?.TickSize ?? 0.0;
			}
			catch
			{
				num = 0.0;
			}
			if (num <= 0.0)
			{
				_vtAutoDiag = "TickSize≤0";
				return;
			}
			long num2 = ComputePtBarIntervalTicks();
			if (num2 <= 0)
			{
				_vtAutoDiag = "interval бару=0";
				return;
			}
			DateTime barUTC;
			try
			{
				// The newest bar, index 0 counted from the end, is the anchor time.
				HistoryItemBar historyItemBar = base.HistoricalData?[0, SeekOriginHistory.End] as HistoryItemBar;
				if (historyItemBar == null)
				{
					_vtAutoDiag = "бар індикатора HistoryItemBar==null";
					return;
				}
				barUTC = historyItemBar.TimeLeft;
			}
			catch
			{
				_vtAutoDiag = "бар індикатора: виняток";
				return;
			}
			// When the bar lies in no session, its calendar date is the anchor instead.
			if (!VtSessionDateOf(barUTC, out DateTime startingSessionDate, out var _, out var _))
			{
				startingSessionDate = barUTC.Date;
			}
			// A changed config generation invalidates every cached profile and miss time.
			if (_vtAutoGen != _vtCfgGen)
			{
				_vtAutoCache.Clear();
				_vtAutoMissUtc.Clear();
				_vtAutoGen = _vtCfgGen;
			}
			Rectangle clientRectangle = chartWindow.ClientRectangle;
			// DaysBack is clamped to 1..10 and is the number of profiles with volume to draw.
			int num3 = Math.Max(1, Math.Min(10, settings.DaysBack()));
			int num4 = num3;
			int num6 = 0;
			int num7 = 0;
			int num8 = 0;
			int num9 = 0;
			int num10 = -1;
			double num11 = -1.0;
			DateTime dateTime = DateTime.MinValue;
			DateTime dateTime2 = DateTime.MinValue;
			List<(DateTime OpenUtc, DateTime CloseUtc)> list = new List<(DateTime, DateTime)>(8);
			int num14 = 0;
			// Scans up to 26 dates back and collects up to DaysBack + 6 distinct sessions, so
			// profiles without volume can be skipped while still reaching the target; for example,
			// DaysBack 3 collects at most 9. On the anchor date a session that has not closed by
			// the bar time is skipped, so only completed sessions are profiled.
			while (num14 <= 25 && list.Count < num4 + 6)
			{
				if (!VtMainSessionUtc(startingSessionDate.AddDays(-num14), out DateTime openUtc, out DateTime closeUtc))
				{
					num8++;
					num14++;
					continue;
				}
				if (num14 == 0 && barUTC < closeUtc)
				{
					num14++;
					continue;
				}
				// Different dates can resolve to the same session, so sessions are deduplicated by
				// open time.
				bool flag = false;
				for (int num15 = 0; num15 < list.Count; num15++)
				{
					if (list[num15].OpenUtc == openUtc)
					{
						flag = true;
						break;
					}
				}
				if (!flag)
				{
					list.Add((openUtc, closeUtc));
				}
				num14++;
			}
			// Sessions are visited in descending opening time, so the first one that yields volume
			// (num6 == 0) publishes the levels, the snapshots and the header texts.
			list.Sort((a, b) => DateTime.Compare(b.OpenUtc, a.OpenUtc));
			for (int num16 = 0; num16 < list.Count && num6 < num4; num16++)
			{
				var (dateTime3, dateTime4) = list[num16];
				string key = "AutoPP_" + dateTime3.Ticks.ToString(CultureInfo.InvariantCulture);
				RangeProfileSettings effective = ResolveEffectiveSettings(key);
				// The session VA percent (1..100) overrides the resolved value, and row height is
				// clamped to 1..50 ticks.
				effective.VaPercent = Math.Max(1, Math.Min(100, settings.VaPct()));
				int num17 = Math.Max(1, Math.Min(50, effective.RowTicks));
				// Empty or failed entries older than 5 seconds are evicted here, so they are
				// retried below.
				if (_vtAutoMissUtc.TryGetValue(key, out var value) && (DateTime.UtcNow - value).TotalSeconds >= 5.0)
				{
					_vtAutoCache.Remove(key);
					_vtAutoMissUtc.Remove(key);
				}
				bool num18 = _vtAutoCache.TryGetValue(key, out var value2);
				bool stale = false;
				if (num18 && value2 is RangeProfile cached)
				{
					// A cached profile built with a different row height, VA percent or mode is
					// rebuilt.
					stale = cached.RowTicks != num17 || cached.VaPercent != effective.VaPercent || cached.ModeFlag != effective.ModeFlag;
				}
				if (stale)
				{
					_vtAutoCache.Remove(key);
					_vtAutoMissUtc.Remove(key);
					num18 = false;
					value2 = null;
				}
				if (!num18)
				{
					RangeProfile obj = null;
					double minP;
					double maxP;
					// When no price range is found or the build throws, null is cached; the loop
					// then counts it in num9 and skips it.
					if (VtSessionPriceRange(dateTime3, dateTime4, out minP, out maxP))
					{
						try
						{
							obj = BuildRangeProfile(dateTime3, dateTime4, minP, maxP, num2, num, num17, effective.VaPercent, effective.ModeFlag, RpEffTpoActive(in effective));
						}
						catch
						{
						}
					}
					// The cache is bounded by emptying it completely once it holds more than 48
					// entries.
					if (_vtAutoCache.Count > 48)
					{
						_vtAutoCache.Clear();
						_vtAutoMissUtc.Clear();
					}
					_vtAutoCache[key] = obj;
					value2 = obj;
					double num19 = 0.0;
					try
					{
						num19 = obj?.TotalVolume ?? 0.0;
					}
					catch
					{
					}
					// Only a profile with positive volume clears its miss time; a null or empty
					// one restarts the 5-second retry clock.
					if (num19 > 0.0)
					{
						_vtAutoMissUtc.Remove(key);
					}
					else
					{
						_vtAutoMissUtc[key] = DateTime.UtcNow;
					}
				}
				if (value2 == null)
				{
					num9++;
					continue;
				}
				RangeProfile profile = (RangeProfile)value2;
				// Zero-volume profiles are counted in num7 and do not consume a DaysBack slot.
				if (profile.TotalVolume <= 0.0)
				{
					num7++;
					continue;
				}
				string text = dateTime3.ToString("dd.MM", CultureInfo.InvariantCulture);
				// Sessions are sorted newest first, so only the newest profile with volume fills
				// these fields.
				if (num6 == 0)
				{
					num11 = profile.TotalVolume;
					num10 = profile.PriceTicks?.Length ?? (-1);
					dateTime = new DateTime(profile.StartTicks, DateTimeKind.Utc);
					dateTime2 = new DateTime(profile.EndTicks, DateTimeKind.Utc);
					_vtAutoVahPt = profile.VahTicks;
					_vtAutoValPt = profile.ValTicks;
					_vtAutoPocPt = profile.PocTicks;
					_vtAutoTick = profile.TickSize;
					LevelSnapshot levelSnap = _vtLevelSnap;
					string b = startingSessionDate.ToString("dd.MM", CultureInfo.InvariantCulture);
					// The session label is the anchor date and the profile label is this profile's
					// open date, both formatted as dd.MM.
					if (levelSnap == null || levelSnap.VahTicks != profile.VahTicks || levelSnap.ValTicks != profile.ValTicks || levelSnap.PocTicks != profile.PocTicks || levelSnap.ratio != profile.TickSize || !string.Equals(levelSnap.SessionLabel, b, StringComparison.Ordinal) || !string.Equals(levelSnap.ProfileLabel, text, StringComparison.Ordinal))
					{
						_vtLevelSnap = new LevelSnapshot(profile.VahTicks, profile.ValTicks, profile.PocTicks, profile.TickSize, b, text);
					}
					// The arrays are copied, with buy and sell volumes copied up to the row count
					// and any remaining rows left at zero. The copy runs only when the start, end
					// or built ticks differ from the last one.
					if (profile.PriceTicks != null && profile.PriceTicks.Length != 0 && (_vtVpSnap == null || _vtVpSigT0 != profile.StartTicks || _vtVpSigT1 != profile.EndTicks || _vtVpSigBuilt != profile.BuiltTicks))
					{
						int num20 = profile.PriceTicks.Length;
						long[] array = new long[num20];
						Array.Copy(profile.PriceTicks, array, num20);
						double[] array2 = new double[num20];
						double[] array3 = new double[num20];
						if (profile.BuyVolumes != null)
						{
							Array.Copy(profile.BuyVolumes, array2, Math.Min(num20, profile.BuyVolumes.Length));
						}
						if (profile.SellVolumes != null)
						{
							Array.Copy(profile.SellVolumes, array3, Math.Min(num20, profile.SellVolumes.Length));
						}
						_vtVpSnap = new ProfileBlock(array, array2, array3, profile.TickSize, profile.TotalVolume, profile.MaxVolume, profile.Interval, profile.PocTicks, profile.VahTicks, profile.ValTicks, profile.RowTicks, profile.VaPercent, text);
						_vtVpSigT0 = profile.StartTicks;
						_vtVpSigT1 = profile.EndTicks;
						_vtVpSigBuilt = profile.BuiltTicks;
					}
				}
				try
				{
					Dictionary<string, string> vtAutoLabel = _vtAutoLabel;
					string key2 = key;
					int num21 = num6 + 1;
					// The number is the 1-based position among profiles with volume, and the time
					// is shown in local time.
					vtAutoLabel[key2] = "АвтоПрофіль #" + num21.ToString(CultureInfo.InvariantCulture) + " сесія " + dateTime3.ToLocalTime().ToString("dd.MM HH:mm", CultureInfo.InvariantCulture);
				}
				catch
				{
				}
				// long.MinValue marks a missing level. Tags for older profiles get a suffix with
				// their ordinal, so the third profile's VAH tag ends in 3.
				if (phase == 1)
				{
					if (num6 == 0)
					{
						_vaAccTk.Clear();
						_vaAccTg.Clear();
					}
					string text2 = ((num6 == 0) ? "" : ("минулий " + (num6 + 1).ToString(CultureInfo.InvariantCulture)));
					if (profile.VahTicks != long.MinValue)
					{
						_vaAccTk.Add(profile.VahTicks);
						_vaAccTg.Add("VAH" + text2);
					}
					if (profile.ValTicks != long.MinValue)
					{
						_vaAccTk.Add(profile.ValTicks);
						_vaAccTg.Add("VAL" + text2);
					}
					if (profile.PocTicks != long.MinValue)
					{
						_vaAccTk.Add(profile.PocTicks);
						_vaAccTg.Add("POC" + text2);
					}
				}
				num6++;
				// The highlighted profile is the one whose key matches the chip box or the hover
				// id; only it gets the outline and the chip sink.
				bool flag2 = phase == 1 && (key == _rpChipsForBoxId || key == _rpAutoHoverId);
				// Screen coordinates are swapped where needed so the hit rectangle has a
				// non-negative width and height.
				if (phase == 1 && hitSink != null)
				{
					try
					{
						float num22 = (float)converter.GetChartX(new DateTime(profile.StartTicks, DateTimeKind.Utc));
						float num23 = (float)converter.GetChartX(new DateTime(profile.EndTicks, DateTimeKind.Utc));
						float num24 = (float)RpPriceToChartY(converter, profile.LowPrice);
						float num25 = (float)RpPriceToChartY(converter, profile.HighPrice);
						if (num23 < num22)
						{
							float num26 = num22;
							num22 = num23;
							num23 = num26;
						}
						if (num25 < num24)
						{
							float num27 = num24;
							num24 = num25;
							num25 = num27;
						}
						hitSink.Add((new RectangleF(num22, num24, num23 - num22, num25 - num24), key));
						if (flag2)
						{
							using (Pen pen = new Pen(Color.FromArgb(215, 120, 200, 190), 1.6f))
							{
								g.DrawRectangle(pen, num22, num24, num23 - num22, num25 - num24);
							}
						}
					}
					catch
					{
					}
				}
				_rpGripForce = !flag2 && key == _rpAutoHoverId;
				try
				{
					try
					{
						// The clip is restored in finally even when rendering throws.
						Region region = RpApplyGridClip(g, clientRectangle);
						try
						{
							RenderRangeProfile(g, converter, clientRectangle, profile, key, flag2 ? chipSink : null, phase, effective);
						}
						finally
						{
							RpRestoreClip(g, region);
						}
					}
					catch
					{
					}
				}
				finally
				{
					_rpGripForce = false;
				}
				// num6 is already incremented here, so the newest profile passes 1 and gets the
				// current colours.
				if (phase == 1 && settings.ExtendLines())
				{
					try
					{
						VtDrawExtendedLevels(g, converter, clientRectangle, profile, settings, num6);
					}
					catch
					{
					}
				}
			}
			// _domVaPub is replaced only when at least one level was gathered; otherwise the
			// previous result stays.
			if (phase == 1 && _vaAccTk.Count > 0)
			{
				_domVaPub = new DomVaResult
				{
					Ticks = _vaAccTk.ToArray(),
					Tags = _vaAccTg.ToArray()
				};
			}
			if (phase == 1 && settings.TouchVerdict())
			{
				try
				{
					TvchRecompute(num);
					TvchDraw(g, converter, clientRectangle);
				}
				catch
				{
				}
			}
			// The window text stays empty when no profile had volume. The warning text begins with
			// a warning when nothing was drawn and appends counts of sessions with no data, null
			// profiles and zero-volume profiles.
			if (phase == 0)
			{
				Indicator18 indicator2 = this;
				string vtAutoWindowTxt = ((!(dateTime != DateTime.MinValue)) ? "" : (dateTime.ToString("dd.MM HH:mm", CultureInfo.InvariantCulture) + " — " + dateTime2.ToString("dd.MM HH:mm", CultureInfo.InvariantCulture) + " UTC"));
				indicator2._vtAutoWindowTxt = vtAutoWindowTxt;
				Indicator18 indicator3 = this;
				string vtAutoProfileTxt = ((num11 >= 0.0 && num10 > 0) ? (VtFmtVol(num11) + " Δ · " + num10 + " рівнів") : "");
				indicator3._vtAutoProfileTxt = vtAutoProfileTxt;
				Indicator18 indicator4 = this;
				string vtAutoWarnTxt = ((num6 == 0) ? "⚠ якір поза вікном історії" : "") + ((num8 > 0) ? ("; пропущено сесій без даних: " + num8 + "") : "") + ((num9 > 0) ? ("; profile-cache miss: " + num9 + "") : "") + ((num7 > 0) ? ("; OHLC/bin невідомий: " + num7 + "") : "");
				indicator4._vtAutoWarnTxt = vtAutoWarnTxt;
				string vtAutoWarnTxt2 = _vtAutoWarnTxt;
				_vtAutoWarnTxt = vtAutoWarnTxt2.Trim();
			}
			if (phase == 0)
			{
				_vtAutoDiag = "chart OK · профілів: " + num6;
			}
		}

		/// <summary>
		/// Requires at least 120 bars. It reruns only when the bar count changes or 5 seconds have
		/// passed since the last run.
		/// </summary>
		private void TvchRecompute(double tickSize)
		{
			HistoricalData historicalData = base.HistoricalData;
			if (historicalData == null || tickSize <= 0.0)
			{
				return;
			}
			int num = 0;
			try
			{
				num = historicalData.Count;
			}
			catch
			{
			}
			if (num < 120)
			{
				return;
			}
			DateTime utcNow = DateTime.UtcNow;
			if (num == _tvchBarCount && (utcNow - _tvchCalcUtc).TotalSeconds < 5.0)
			{
				return;
			}
			_tvchBarCount = num;
			_tvchCalcUtc = utcNow;
			long num2 = 0L;
			try
			{
				num2 = ComputePtBarIntervalTicks();
			}
			catch
			{
			}
			// Ticks are converted to seconds; for example, 600,000,000 ticks gives 60. A bar
			// interval over AbsorptionOptimalMaxSec clears the marks.
			double num3 = (double)num2 / 1E+07;
			if (num3 <= 0.0 || num3 > AbsorptionOptimalMaxSec)
			{
				_tvchMarks.Clear();
				_tvchDiag = "AIW-TF нестабільний/довгий";
				return;
			}
			List<DateTime> list = new List<DateTime>(num);
			List<double> list2 = new List<double>(num);
			List<double> list3 = new List<double>(num);
			List<double> list4 = new List<double>(num);
			// Indexing from the end, from count - 1 down to 1, yields bars oldest first and leaves
			// out the newest bar. Negative volumes are stored as zero.
			for (int num4 = num - 1; num4 >= 1; num4--)
			{
				if (!(historicalData[num4, SeekOriginHistory.End] is HistoryItemBar historyItemBar))
				{
					continue;
				}
				list.Add(historyItemBar.TimeLeft);
				list2.Add(historyItemBar.High);
				list3.Add(historyItemBar.Low);
				double num5 = historyItemBar.Volume;
				if (num5 < 0.0)
				{
					num5 = 0.0;
				}
				list4.Add(num5);
			}
			int count = list.Count;
			// At least 100 usable bars are needed. Only cached profiles with volume and a POC are
			// passed to the detector as ProfileBar entries.
			if (count >= 100)
			{
				List<global::Contracts.ProfileBar> list5 = new List<global::Contracts.ProfileBar>(8);
				foreach (KeyValuePair<string, object> item in _vtAutoCache)
				{
					if (item.Value is RangeProfile profile && !(profile.TotalVolume <= 0.0) && !(profile.PocTicks == long.MinValue))
					{
						global::Contracts.ProfileBar item2 = default(global::Contracts.ProfileBar);
						item2.EndTime = new DateTime(profile.EndTicks, DateTimeKind.Utc);
						item2.PocTicks = profile.PocTicks;
						item2.VahTicks = profile.VahTicks;
						item2.ValTicks = profile.ValTicks;
						list5.Add(item2);
					}
				}
				List<global::Contracts.ProfileMark> list6 = global::Contracts.LevelDetector.DetectLevels(list, list2, list3, list4, num3, tickSize, list5, utcNow, out var message, 3.0);
				// A null result keeps the previous marks and diagnostic text.
				if (list6 == null)
				{
					return;
				}
				_tvchMarks.Clear();
				foreach (global::Contracts.ProfileMark current2 in list6)
				{
					_tvchMarks.Add(new AlertState
					{
						StartTime = current2.StartTime,
						EndTime = current2.EndTime,
						Price = current2.Price,
						Side = current2.Side,
						IsStrong = current2.IsStrong,
						Score = current2.Score
					});
				}
				_tvchDiag = message;
			}
		}

		/// <summary>
		/// Draws only marks whose time span overlaps the visible range and whose price is within 20
		/// px of the clip. Each mark is a 3 px bar at least 3 px wide, more opaque when strong. Its
		/// badge sits above for Side &gt; 0 and below otherwise, and is skipped when it would
		/// overlap a badge already placed in this pass.
		/// </summary>
		private void TvchDraw(Graphics g, IChartWindowCoordinatesConverter conv, Rectangle clip)
		{
			if (_tvchMarks.Count == 0)
			{
				return;
			}
			DateTime time = conv.GetTime(clip.Left);
			DateTime time2 = conv.GetTime(clip.Right);
			if (time2 < time)
			{
				DateTime dateTime = time;
				time = time2;
				time2 = dateTime;
			}
			List<RectangleF> list = new List<RectangleF>(8);
			Font font = OvFont(false, 7.5f, true, false);
			foreach (AlertState current in _tvchMarks)
			{
				if (current.EndTime < time || current.StartTime > time2)
				{
					continue;
				}
				float num = (float)conv.GetChartX(current.StartTime);
				float num2 = (float)conv.GetChartX(current.EndTime);
				float num3 = (float)conv.GetChartY(current.Price);
				if (num3 < (float)(clip.Top - 20) || num3 > (float)(clip.Bottom + 20))
				{
					continue;
				}
				Color color = ((current.Side > 0) ? GetDeltaPosColor(255) : GetDeltaNegColor(255));
				g.FillRectangle(FpBrush(Color.FromArgb(current.IsStrong ? 235 : 200, color.R, color.G, color.B)), num, num3 - 1.5f, Math.Max(3f, num2 - num), 3f);
				string text = "рід: " + ((current.Side > 0) ? "Bid-атак" : "Ask-атак");
				SizeF sizeF = g.MeasureString(text, font);
				float num4 = ((current.Side > 0) ? (num3 - sizeF.Height - 7f) : (num3 + 7f));
				RectangleF rectangleB = new RectangleF(num2, num4, sizeF.Width + 6f, sizeF.Height + 2f);
				bool flag = false;
				for (int count = 0; count < list.Count; count++)
				{
					if (list[count].IntersectsWith(rectangleB))
					{
						flag = true;
						break;
					}
				}
				if (!flag)
				{
					list.Add(rectangleB);
					TvMarkBadge(g, text, font, color, num2, num4, current.IsStrong);
				}
			}
		}

		/// <summary>
		/// When the label, padded 3 px on each side, meets the toggle column (from _olToggleRect
		/// down to _olBottomY when that is lower), lx moves so the label ends 6 px left of it.
		/// After one move the padded rectangle ends 3 px short of the column, so the next pass
		/// stops.
		/// </summary>
		private float OvLabelLeftOfChips(float lx, float ly, float w, float h)
		{
			for (int num = 0; num < 3; num++)
			{
				RectangleF value = new RectangleF(lx - 3f, ly, w + 6f, h);
				RectangleF empty = RectangleF.Empty;
				Rectangle olToggleRect = _olToggleRect;
				if (olToggleRect.Height > 0)
				{
					int olBottomY = _olBottomY;
					RectangleF rectangleF = new RectangleF(olToggleRect.X, olToggleRect.Y, olToggleRect.Width, (olBottomY > olToggleRect.Y) ? (olBottomY - olToggleRect.Y) : olToggleRect.Height);
					if (rectangleF.IntersectsWith(value))
					{
						empty = rectangleF;
					}
				}
				if (empty.IsEmpty)
				{
					break;
				}
				lx = empty.Left - 6f - w;
			}
			return lx;
		}

		/// <summary>
		/// Lines run from the profile's end X, clamped to the clip's left edge, to 2 px before the
		/// right edge, and need at least 4 px. VAH and VAL are required and POC is optional.
		/// </summary>
		private void VtDrawExtendedLevels(Graphics g, IChartWindowCoordinatesConverter conv, Rectangle clip, RangeProfile c, SessionSettings cfg, int ageIdx = 1)
		{
			ExtendedLevelsContext context = default;
			context.Owner = this;
			context.Converter = conv;
			context.Clip = clip;
			context.Config = cfg;
			context.Graphics = g;
			context.Profile = c;
			if (context.Profile == null || context.Profile.TickSize <= 0.0)
			{
				return;
			}
			if (context.Profile.VahTicks == long.MinValue || context.Profile.ValTicks == long.MinValue)
			{
				return;
			}
			try
			{
				context.LeftX = (float)context.Converter.GetChartX(new DateTime(context.Profile.EndTicks, DateTimeKind.Utc));
			}
			catch
			{
				return;
			}
			if (context.LeftX < context.Clip.Left)
			{
				context.LeftX = context.Clip.Left;
			}
			context.RightX = context.Clip.Right - 2;
			if (context.RightX - context.LeftX < 4f)
			{
				return;
			}
			context.LabelRightX = context.RightX - OvRightReserve();
			double vah = context.Profile.VahTicks * context.Profile.TickSize;
			double val = context.Profile.ValTicks * context.Profile.TickSize;
			// A negative BandTicks value counts as 0; level prices are ticks times tick size.
			context.BandHalfWidth = Math.Max(0, context.Config.BandTicks()) * context.Profile.TickSize;
			context.IsCurrent = ageIdx <= 1;
			// A profile at ageIdx 1 or less is current and fully opaque. Older profiles start at
			// alpha 210 for ageIdx 2, fall by LifecycleLookback per step and never go below 120.
			context.Alpha = context.IsCurrent ? 255 : Math.Max(120, 210 - (ageIdx - 2) * LifecycleLookback);
			Color olderColor = Color.FromArgb(185, 148, 214);
			Color vaColor = context.IsCurrent ? RangeProfileVaColor : olderColor;
			Color pocColor = context.IsCurrent ? RangeProfilePocColor : olderColor;
			string suffix = context.IsCurrent ? "" : "минулий " + ageIdx.ToString(CultureInfo.InvariantCulture);
			DrawPriceLine(vah, vaColor, false, "VAH" + suffix, ref context);
			DrawPriceLine(val, vaColor, false, "VAL" + suffix, ref context);
			if (context.Profile.PocTicks != long.MinValue)
			{
				DrawPriceLine(context.Profile.PocTicks * context.Profile.TickSize, pocColor, true, "POC" + suffix, ref context);
			}
		}

		/// <summary>
		/// Each query property reads VtConfig and falls back to a fixed default when it returns
		/// null.
		/// </summary>
		internal bool VtQpEnabled
		{
			get
			{
				return VtConfig()?.Enabled() ?? false;
			}
		}

		internal bool VtQpAutoProfile
		{
			get
			{
				return VtConfig()?.AutoProfile() ?? false;
			}
		}

		internal bool VtQpTouchVerdict
		{
			get
			{
				return VtConfig()?.TouchVerdict() ?? false;
			}
		}

		/// <summary>
		/// Bumps the generation, so the next draw empties the profile cache and rebuilds every
		/// profile.
		/// </summary>
		internal void VtQpRebuildProfile()
		{
			_vtCfgGen++;
		}

		internal bool VtQpExtend
		{
			get
			{
				return VtConfig()?.ExtendLines() ?? false;
			}
		}

		internal bool VtQpBand
		{
			get
			{
				return VtConfig()?.ShowBand() ?? false;
			}
		}

		internal int VtQpVaPct
		{
			get
			{
				return VtConfig()?.VaPct() ?? 70;
			}
		}

		internal int VtQpBandTicks
		{
			get
			{
				return VtConfig()?.BandTicks() ?? 3;
			}
		}

		internal int VtQpDays
		{
			get
			{
				return VtConfig()?.DaysBack() ?? 1;
			}
		}

		/// <summary>
		/// Codes 1 to 4 flip one flag each; any other code returns without invalidating the
		/// settings cache.
		/// </summary>
		internal void VtQpToggle(int which)
		{
			switch (which)
			{
			case 1:
				SessionLevelsAutoProfile = !SessionLevelsAutoProfile;
				break;
			case 2:
				SessionLevelsExtendLines = !SessionLevelsExtendLines;
				break;
			case 3:
				SessionLevelsShowBand = !SessionLevelsShowBand;
				break;
			case 4:
				SessionLevelsTouchVerdict = !SessionLevelsTouchVerdict;
				break;
			default:
				return;
			}
			InvalidateSettingsCache();
		}

		/// <summary>
		/// -1 is ignored, -2 and -3 step down and up, and values of 0 or more are set directly, all
		/// clamped to 1..100. Other negative values leave the percent as it is but still invalidate
		/// the cache.
		/// </summary>
		internal void VtSetVaPctFromChip(int value)
		{
			if (value == -1)
			{
				return;
			}
			int pct = SessionLevelsVaPct;
			if (value == -2)
			{
				pct--;
			}
			else if (value == -3)
			{
				pct++;
			}
			else if (value >= 0)
			{
				pct = value;
			}
			SessionLevelsVaPct = Math.Max(1, Math.Min(100, pct));
			InvalidateSettingsCache();
		}

		/// <summary>
		/// setTo, when given, replaces the ±1 step before clamping. Codes other than 0, 1 and 3
		/// change nothing, but still reset the poll time and invalidate the cache.
		/// </summary>
		internal void VtQpStepInt(int which, bool up, int? setTo = null)
		{
			int step = up ? 1 : -1;
			switch (which)
			{
			case 0:
				SessionLevelsVaPct = Math.Max(1, Math.Min(100, setTo ?? (SessionLevelsVaPct + step)));
				break;
			case 1:
				SessionLevelsBandTicks = Math.Max(1, Math.Min(20, setTo ?? (SessionLevelsBandTicks + step)));
				break;
			case 3:
				SessionLevelsDaysBack = Math.Max(1, Math.Min(10, setTo ?? (SessionLevelsDaysBack + step)));
				break;
			}
			_vtCfgPollUtc = DateTime.MinValue;
			try
			{
				InvalidateSettingsCache();
			}
			catch
			{
			}
		}

		/// <summary>
		/// Non-blank manual hours win. Otherwise the seed time is formatted, or the unset text is
		/// returned when there is no seed.
		/// </summary>
		internal string VtQpSessionText(bool open)
		{
			VtConfig();
			if (VtManualHours(out string openText, out string closeText))
			{
				string text = open ? openText : closeText;
				if (!string.IsNullOrWhiteSpace(text))
				{
					return text.Trim();
				}
			}
			TimeSpan? seed = VtQpSessionSeed(open);
			return seed.HasValue ? seed.Value.ToString(global::Resources.TextResources.SessionTimeFormat()) : global::Resources.TextResources.SessionTimeUnset();
		}
	}
}
