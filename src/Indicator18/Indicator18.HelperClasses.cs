/*
 * Nested helper types for the indicator. PaintContext turns prices into pixel rows and draws level
 * bars, level lines and text labels. Most of the other small classes each hold a few captured
 * values and expose one callback: a filter, a matcher, an enqueue that also triggers a redraw, or
 * a fire-and-forget send that swallows its errors. VsShelfJobRun and ServerDetectContext do the
 * heavier work off the paint path: shelf detection over footprint bars, and a login-then-fetch of
 * server events that feeds the shared power-trade store under _powerTradeLock. CacheFileWriter
 * keeps a bounded recent-lines file, rewritten through a temporary file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Mail;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Contracts;
using Trading;
using TradingPlatform.BusinessLayer;
using TradingPlatform.BusinessLayer.Chart;
using TradingPlatform.BusinessLayer.Utils;
namespace Indicator18
{
	public sealed partial class Indicator18 : Indicator, IVolumeAnalysisIndicator, IIndicatorHost
	{
		private sealed partial class PaintContext
		{
			internal void DrawLevelLabel(double value, bool isPositive, float x, float width, ref BandRect band, ref ColorHolder colors)
			{
				// Widths of 4 pixels or less draw nothing, because the fill is inset by 1 pixel on
				// each side and the text needs a 4 pixel margin.
				if (!(width <= 4f))
				{
					// Positive bars use alpha 70 and the others use the SwingLegLookback value as
					// alpha; the RGB comes from colors.A.
					Graphics.FillRectangle(Canvas.GetSolidBrush(Color.FromArgb(isPositive ? 70 : SwingLegLookback, (int)colors.A.R, (int)colors.A.G, (int)colors.A.B)), x + 1f, band.A, width - 2f, band.a);
					string prefix = (isPositive ? Resources.TextResources.Cl() : Resources.TextResources.aG());
					string text = prefix + DlFmtN(value);
					Font font = NarrowFont;
					SizeF sizeF = Graphics.MeasureString(text, font);
					// Fallback chain to fit width - 4: first the DlFmtN text in NarrowFont, then
					// the DlFmt text, then SmallFont, then smallFont. Each step runs only if the
					// previous one still overflows, and the last result is drawn even if it still
					// overflows, under the clip.
					if (sizeF.Width > width - (float)4)
					{
						text = prefix + DlFmt(value);
						sizeF = Graphics.MeasureString(text, font);
					}
					if (sizeF.Width > width - (float)4)
					{
						font = SmallFont;
						sizeF = Graphics.MeasureString(text, font);
					}
					if (sizeF.Width > width - (float)4)
					{
						font = smallFont;
						sizeF = Graphics.MeasureString(text, font);
					}
					// Height is measured on one fixed resource string rather than on the label, so
					// every label in a band sits at the same vertical offset whatever its
					// characters.
					float height = Graphics.MeasureString(Resources.TextResources.WQ(), font).Height;
					Region clip = Graphics.Clip;
					// The clip is intersected with the band cell so oversize text cannot spill
					// into neighbours, and the finally restores the caller's clip even if
					// DrawString throws.
					Graphics.SetClip(new RectangleF(x, band.A, width, band.a), CombineMode.Intersect);
					try
					{
						// Text is centred horizontally but never starts closer than 1 pixel to x.
						Graphics.DrawString(text, font, Canvas.GetSolidBrush(isPositive ? Palette.b : Palette.C), x + Math.Max(1f, (width - sizeF.Width) / 2f), band.A + (band.a - height) / 2f);
					}
					finally
					{
						Graphics.Clip = clip;
					}
				}
			}

			internal float ToPixelY(double price)
			{
				// Converts the price into a fractional count of steps above originTicks; for
				// example, origin 1000, step 2 and price 1005 give 2.5. DomGeoMid maps that count
				// to a pixel offset from BottomY.
				double steps = (price - (double)originTicks) / (double)stepSize;
				int bottom = BottomY;
				return bottom + DomGeoMid(steps, GeoTopA, GeoTopB);
			}

			internal void DrawLevelLine(double price, Color lineColor, Color textColor, DashStyle dashStyle, string label)
			{
				// Zero or negative prices are treated as absent and nothing is drawn.
				if (!(price <= 0.0))
				{
					// Dividing by scaleFactor puts the price in the same tick units that
					// FormatPrice multiplies back out.
					float num = ToPixelY(price / scaleFactor);
					// Draws only when the row lies between BottomY and RightX inclusive.
					if (!((float)BottomY > num) && !((float)RightX < num))
					{
						Graphics.DrawLine(Canvas.GetPen(Color.FromArgb(190, (int)lineColor.R, (int)lineColor.G, (int)lineColor.B), 1.2f, dashStyle), PlotLeft, num, PlotRight, num);
						// Labels need both a non-null text and ShowPercentBars, and they are
						// skipped entirely when the label column is narrower than the text plus 6
						// pixels.
						if (!(label == null) && ShowPercentBars)
						{
							SizeF sizeF = Graphics.MeasureString(label, smallFont);
							if (!(labelAreaWidth < sizeF.Width + 6f))
							{
								// Finds the row of the nearest step, rounding half away from zero.
								// For example, origin 1000, step 1 and 1002.5 ticks snap to 1003.
								// The label then goes just below the line when the line is above
								// that row, or TextHeight + 1 above it otherwise, so it leans
								// toward the snapped row.
								float num2 = ToPixelY((double)originTicks + Math.Round((price / scaleFactor - (double)originTicks) / (double)stepSize, MidpointRounding.AwayFromZero) * (double)stepSize);
								float num3 = ((num < num2) ? (num + 1f) : (num - TextHeight - 1f));
								Region clip = Graphics.Clip;
								Graphics.SetClip(new RectangleF(ExtraOffset, num3 - 1f, labelAreaWidth, TextHeight + 2f), CombineMode.Intersect);
								try
								{
									// Right-aligned in the label column with a 4 pixel margin,
									// clipped to one text row plus 1 pixel above and below.
									Graphics.DrawString(label, smallFont, Canvas.GetSolidBrush(textColor), ExtraOffset + labelAreaWidth - sizeF.Width - 4f, num3);
								}
								finally
								{
									Graphics.Clip = clip;
								}
							}
						}
					}
				}
			}

			internal string FormatPrice(long ticks)
			{
				return ((double)ticks * scaleFactor).ToString(numberFormat);
			}

			internal string FormatTimeLeft(long ticks)
			{
				// The difference is in 100 ns ticks, so dividing by 10,000,000 gives seconds. A
				// ticks value later than nowTicks clamps to 0 instead of going negative.
				long seconds = Math.Max(0L, (nowTicks - ticks) / 10000000);
				if (seconds < 60)
				{
					// Under a minute, only seconds are shown. Under an hour, minutes and seconds
					// are shown; for example, 125 s gives 2 and 5. From an hour up, hours and
					// minutes are shown; for example, 3725 s gives 1 and 62 % 60 = 2.
					return seconds.ToString() + Resources.TextResources.BCh();
				}
				if (seconds < 3600)
				{
					return (seconds / 60).ToString() + Resources.TextResources.BCH() + (seconds % 60).ToString() + Resources.TextResources.BCh();
				}
				return (seconds / 3600).ToString() + Resources.TextResources.BCG() + (seconds / 60 % 60).ToString() + Resources.TextResources.BCg();
			}

			internal string ResolveLabelText(string key)
			{
				string text = key;
				int num = 1;
				// A key such as "X-3" splits into base "X" and count 3. A dash at index 0 or a
				// non-integer suffix leaves the whole key as the base with count 1.
				int num2 = key.IndexOf('-');
				if (num2 > 0 && int.TryParse(key.Substring(num2 + 1), out var result))
				{
					text = key.Substring(0, num2);
					num = result;
				}
				// Counts of 1 or less use a fixed prefix, and larger counts use the number
				// followed by a suffix. Only the last three matches use this prefix; the others
				// ignore the count.
				string text2 = ((num <= 1) ? Resources.TextResources.BCi() : (num.ToString() + Resources.TextResources.BCI()));
				if (text == Resources.TextResources.KH())
				{
					return Resources.TextResources.BCJ();
				}
				if (text == Resources.TextResources.WX())
				{
					return Resources.TextResources.BCj();
				}
				if (text == Resources.TextResources.CT())
				{
					return Resources.TextResources.BCK();
				}
				if (text == Resources.TextResources.Wx())
				{
					return Resources.TextResources.BCk();
				}
				if (text == Resources.TextResources.WY())
				{
					return Resources.TextResources.BCL();
				}
				if (text == Resources.TextResources.Wy())
				{
					return Resources.TextResources.BCl();
				}
				if (text == Resources.TextResources.rg())
				{
					// These two labels embed the owner's DomLevelsIbMinutes, so they follow that
					// setting at each call.
					return Resources.TextResources.BCM() + owner.DomLevelsIbMinutes.ToString() + Resources.TextResources.BCm();
				}
				if (text == Resources.TextResources.rH())
				{
					return Resources.TextResources.BCN() + owner.DomLevelsIbMinutes.ToString() + Resources.TextResources.BCm();
				}
				if (text == Resources.TextResources.WZ())
				{
					return Resources.TextResources.BCn();
				}
				if (text == Resources.TextResources.Wz())
				{
					return Resources.TextResources.BCO();
				}
				if (text == Resources.TextResources.wA())
				{
					return Resources.TextResources.BCo();
				}
				if (text == Resources.TextResources.wa())
				{
					return Resources.TextResources.BCP();
				}
				if (text == Resources.TextResources.wB())
				{
					return Resources.TextResources.BCp();
				}
				if (text == Resources.TextResources.wb())
				{
					return Resources.TextResources.BCQ();
				}
				if (text == Resources.TextResources.wC())
				{
					return Resources.TextResources.BCq();
				}
				if (text == Resources.TextResources.wc())
				{
					return Resources.TextResources.BCR();
				}
				if (text == Resources.TextResources.bm())
				{
					return text2 + Resources.TextResources.BCr();
				}
				if (text == Resources.TextResources.bN())
				{
					return text2 + Resources.TextResources.BCS();
				}
				if (text == Resources.TextResources.bM())
				{
					return text2 + Resources.TextResources.BCs();
				}
				// Any unmatched base falls through to one fixed default text, so the method never
				// returns null for a non-null key.
				return Resources.TextResources.BCT();
			}
		}

		private sealed class LegendCounter
		{
			public HistoricalData historicalData;

			public Indicator18 owner;
			internal void UpdateLegendCount()
			{
				try
				{
					int num = 0;
					// Counts attached indicators drawn in the main chart window; null entries and
					// those with SeparateWindow set are not counted.
					Indicator[] attachedIndicators = historicalData?.AttachedIndicators;
					if (attachedIndicators != null)
					{
						Indicator[] array = attachedIndicators;
						foreach (Indicator indicator in array)
						{
							// The per-indicator try keeps one throwing indicator from aborting the
							// whole count.
							try
							{
								if (indicator != null && !indicator.SeparateWindow)
								{
									num++;
								}
							}
							catch
							{
							}
						}
					}
					// A zero count leaves the previous _ovLegendCount in place rather than writing
					// 0.
					if (num > 0)
					{
						Volatile.Write(ref owner._ovLegendCount, num);
					}
				}
				catch
				{
				}
				finally
				{
					// The busy flag is cleared on every path, including exceptions, so a later
					// update can be started.
					Volatile.Write(ref owner._ovLegendBusy, 0);
				}
			}
		}

		private sealed class ChartWindowHolder
		{
			public Indicator18 owner;

			public IChartWindow chartWindow;
		}

		private sealed class QuickPanelLayout
		{
			public Rectangle panelBounds;

			public int hiddenMask;

			public List<(int, string, bool, int)>[] rowGroups;

			public ChartWindowHolder context;
			internal void DrawPanel(object da)
			{
				// Arguments that are not a Graphics are ignored.
				if (da is Graphics g)
				{
					context.owner.DrawFpQuickPanelIfEnabled(g, context.chartWindow, panelBounds);
				}
			}

			internal void AddGroupRows(int groupIndex, string title, int bit, List<(int, string, bool, int)> rows)
			{
				// Empty groups add no header at all.
				if (rows.Count != 0)
				{
					// Bit n of hiddenMask collapses the group. A collapsed group gets only its
					// header, which shows the hidden row count, and its rows are left out.
					bool flag = (hiddenMask & (1 << bit)) != 0;
					// The header row carries 0, a text, false, and 330 + bit; for example, bit 2
					// gives 332.
					rowGroups[groupIndex].Add((0, (flag ? Resources.TextResources.BCU() : Resources.TextResources.BCt()) + title + (flag ? (Resources.TextResources.Df() + rows.Count.ToString() + Resources.TextResources.eI()) : Resources.TextResources.DefaultSymbolName()), false, 330 + bit));
					if (!flag)
					{
						rowGroups[groupIndex].AddRange(rows);
					}
				}
			}
		}

		private sealed class LayoutDedupeState
		{
			public HashSet<string> allowedSymbols;
			internal bool IsAllowed((int, Color, string) r)
			{
				return allowedSymbols.Contains(r.Item3);
			}
		}

		private sealed class RpPopupRequest
		{
			public Indicator18 owner;

			public int seriesId;

			public string seriesName;

			public int minValue;

			public int maxValue;
			internal void HandleParsedValue(string type)
			{
				// Input is normalized, then parsed as an invariant-culture integer; anything that
				// does not parse queues nothing.
				if (int.TryParse(InputPrompt.NormalizeInput(type), NumberStyles.Integer, CultureInfo.InvariantCulture, out var result))
				{
					// The value is clamped into [minValue, maxValue]; for example, range 1..10
					// with 25 typed queues 10.
					owner._rpTyped.Enqueue((seriesId, seriesName, Math.Max(minValue, Math.Min(maxValue, result))));
					try
					{
						// A failing redraw is swallowed, so the queued value stays for the next
						// paint.
						owner.OvRedraw(null);
					}
					catch
					{
					}
				}
			}
		}

		private sealed class CacheFileWriter
		{
			public string cacheFilePath;

			public string excludedKey;

			public string lineToAppend;
			internal void SaveRecentLine()
			{
				// The lock is static, so all writers in the process serialize on the same file.
				lock (_rpCacheFileLock)
				{
					try
					{
						List<string> list = new List<string>();
						if (File.Exists(cacheFilePath))
						{
							string[] array = File.ReadAllLines(cacheFilePath);
							foreach (string text in array)
							{
								string text2 = text?.TrimEnd('\r', '\n');
								if (string.IsNullOrEmpty(text2))
								{
									continue;
								}
								// A line's key is the text before its first tab; with no tab, or a
								// tab at index 0, the whole line is the key. Lines with
								// excludedKey are dropped so the new line replaces them.
								int num = text2.IndexOf('\t');
								string text3 = ((num > 0) ? text2.Substring(0, num) : text2);
								if (!(text3 == excludedKey))
								{
									list.Add(text2);
								}
							}
						}
						// The new line goes last and only the newest 32 are kept. For example, 32
						// kept lines plus the new one give 33, and the oldest is removed.
						list.Add(lineToAppend);
						if (list.Count > 32)
						{
							list = list.GetRange(list.Count - 32, 32);
						}
						string directoryName = Path.GetDirectoryName(cacheFilePath);
						if (!string.IsNullOrEmpty(directoryName) && !Directory.Exists(directoryName))
						{
							Directory.CreateDirectory(directoryName);
						}
						// The list is written to a temporary path first and then moved over the
						// original. An exception before the delete leaves the old file untouched;
						// all exceptions are swallowed.
						string text4 = cacheFilePath + Resources.TextResources.y();
						File.WriteAllLines(text4, list);
						if (File.Exists(cacheFilePath))
						{
							File.Delete(cacheFilePath);
						}
						File.Move(text4, cacheFilePath);
					}
					catch
					{
					}
				}
			}
		}

		private sealed class ExclusionFilter
		{
			public HashSet<string> blockedItems;
			internal bool IsNotBlocked(string mv)
			{
				return !blockedItems.Contains(mv);
			}
		}

		private sealed class FpqEnqueuer
		{
			public Indicator18 owner;

			public int id;

			/// <summary>
			/// Queues the line for the paint thread, then requests a redraw; redraw failures are
			/// swallowed.
			/// </summary>
			internal void EnqueueFpqLine(string description)
			{
				owner._fpqTyped.Enqueue((id, description));
				try
				{
					owner.OvRedraw(null);
				}
				catch
				{
				}
			}
		}

		private sealed class AdaptiveComputeState
		{
			public string symbol;

			public int period;

			public double price;

			public double volume;

			public int side;
			/// <summary>
			/// Any exception from EstimateValue is swallowed.
			/// </summary>
			internal void SendOrderSafe()
			{
				try
				{
					HistoricalEstimator.EstimateValue(symbol, period, price, volume, side);
				}
				catch
				{
				}
			}
		}

		private sealed class WindowIndexMatcher
		{
			public int windowNumber;

			internal bool MatchesWindow(IChartWindow window)
			{
				return window.WindowNumber == windowNumber;
			}
		}

		private sealed class OrdinalMatcher
		{
			public string expectedValue;

			internal bool EqualsOrdinal(string code)
			{
				// Ordinal, so the comparison is case-sensitive and culture-independent.
				return string.Equals(code, expectedValue, StringComparison.Ordinal);
			}
		}

		/// <summary>
		/// Shelf detection for one queued job, on a worker thread: the footprint tape of the job's
		/// interval (Step seconds) over [FromTick, ToTick] is grouped into multi-timeframe volume
		/// shelves by LevelClusterer with Threshold as the volume multiplier (Merge selects sliding
		/// windows; without IncludeLive the forming block is cut off). Shelves under MinVolume or
		/// crowding a stronger one are dropped, the rest go to Clusters (strongest first, at most
		/// MaxClusters when set). IsDone is set last, on every path.
		/// </summary>
		private void VsShelfJobRun(ShelfJob job)
		{
			if (job == null) return;
			var found = new List<ShelfCluster>();
			try
			{
				// Step is in seconds; non-positive steps default to 3,000,000,000 ticks, which is
				// 300 s.
				long iv = job.Step > 0 ? job.Step * TimeSpan.TicksPerSecond : 3000000000L;
				// Cancelled jobs, or jobs with a non-positive tick size, fetch no bars and run the
				// clusterer on empty lists. A ToTick of zero or less means no upper bound.
				var bars = job.IsCancelled || job.TickSize <= 0 ? null : FpGetBarsLevels(iv, job.FromTick, job.ToTick > 0 ? job.ToTick : long.MaxValue);
				var times = new List<long>();
				var levels = new List<Dictionary<double, (double, double)>>();
				if (bars != null)
					foreach (var bar in bars.OrderBy(b => b.Key))
					{
						var lv = new Dictionary<double, (double, double)>(bar.Value.Count);
						// Levels are keyed by price, which is the tick index times TickSize, and
						// each value keeps the first two volume entries.
						foreach (var c in bar.Value) lv[c.Key * job.TickSize] = (c.Value[0], c.Value[1]);
						times.Add(bar.Key);
						levels.Add(lv);
					}
				// Without IncludeLive, the current UTC time is passed so the clusterer can exclude
				// the forming block.
				var clusters = LevelClusterer.BuildClusters(times, levels, iv, job.IncludeLive ? 0L : DateTime.UtcNow.Ticks, job.Threshold, job.TickSize, job.Merge,
					out _, out int samples, out _, out _, out _);
				// Sorting by descending total volume makes ProcessLevels meet stronger shelves
				// first. The empty set and the always-false predicate impose no extra exclusions.
				clusters.Sort((x, y) => y.TotalVolume.CompareTo(x.TotalVolume));
				LevelClusterer.ProcessLevels(clusters, job.MinVolume, new HashSet<int>(), (t, b) => false, found.Add, out _, out _, out _, out _, out _);
				if (job.MaxClusters > 0 && found.Count > job.MaxClusters) found.RemoveRange(job.MaxClusters, found.Count - job.MaxClusters);
				// RowCount is set only on success; after an exception Clusters holds whatever was
				// found so far.
				job.RowCount = samples;
			}
			catch { }
			finally { job.Clusters = found; job.IsDone = true; }
		}

		private sealed class ShelfDetectContext
		{
			public Indicator18 owner;

			public ShelfJob shelfJob;

			internal void RunShelfJob()
			{
				owner.VsShelfJobRun(shelfJob);
			}
		}

		private sealed class ShelfDrainContext
		{
			public Indicator18 owner;

			public double advanceTime;
			internal bool ContainsLife(long ex, int dirInt)
			{
				return owner._vsLife.ContainsKey((ex, dirInt));
			}

			internal void AddLife(ShelfCluster row)
			{
				LevelLifeState lifeMetricsForVsEntry = new LevelLifeState();
				// The life metrics are advanced to advanceTime before storing. The entry is keyed
				// by (row.A, row.bud), so an existing entry for that key is overwritten.
				owner.VsAdvanceLife(row.bue, row.buh, advanceTime, lifeMetricsForVsEntry);
				owner._vsLife[(row.A, row.bud)] = new OrderFlowState
				{
					Price = row.bue,
					BuyVolume = row.a,
					SellVolume = row.B,
					LastTouch = lifeMetricsForVsEntry,
					ScaleCount = row.buf,
					LastHitTicks = row.buh,
					Age = VS_SCALES_MIN[((row.buj >= 0) ? ((row.buj < VS_SCALES_MIN.Length) ? row.buj : (VS_SCALES_MIN.Length - 1)) : 0)]
				};
			}
		}

		private sealed class LifeExpiryFilter
		{
			public int minCounter;
			internal bool IsExpired((long, OrderFlowState) d)
			{
				// Entries whose ScaleCount is below minCounter count as expired.
				return d.Item2.ScaleCount < minCounter;
			}
		}

		private sealed class ServerDetectContext
		{
			public Indicator18 owner;

			public string serverKey;

			public string serverAddress;

			public OrderLine[] requests;

			public ShipmentOptions request;

			public string payload;

			internal async Task FetchServerEventsAsync()
			{
				try
				{
					try
					{
						// The client is created lazily, once per owner.
						if (owner._serverClient == null)
						{
							owner._serverClient = new QuoteClient(null);
						}
						bool loggedIn = await owner._serverClient.LoginAsync(serverKey, serverAddress).ConfigureAwait(continueOnCapturedContext: false);
						// Session state becomes 1 after a successful login and 2 after a failed
						// one. A failed login stops here without fetching.
						owner._serverSessState = (loggedIn ? 1 : 2);
						if (!loggedIn)
						{
							return;
						}
						ServerEvent[] events = await owner._serverClient.FetchQuotesAsync(requests, request).ConfigureAwait(continueOnCapturedContext: false);
						if (events != null && events.Length != 0)
						{
							// The raw total counts every returned event, including those that are
							// not added.
							Interlocked.Add(ref owner._serverRawEventTotal, events.Length);
							int added = 0;
							PowerTradeEvent lastPowerTrade = null;
							lock (_powerTradeLock)
							{
								// Events are converted and added under the static _powerTradeLock,
								// with the diagnostic source set to 9 for this batch.
								_ptCurrentDiagSource = 9;
								foreach (ServerEvent serverEvent in events)
								{
									PowerTradeEvent powerTrade = ServerEventToPowerTrade(serverEvent, payload);
									if (TryAddPowerTradeEventLocked(powerTrade, payload, true, true))
									{
										added++;
										lastPowerTrade = powerTrade;
									}
								}
							}
							if (added > 0)
							{
								Interlocked.Add(ref owner._serverEventCount, added);
								// The sound plays once per batch, for the last event added.
								if (lastPowerTrade != null)
								{
									owner.PlayMarkerSound(lastPowerTrade.Count, lastPowerTrade.Time);
								}
							}
						}
					}
					catch
					{
					}
				}
				finally
				{
					// The sending flag is cleared on every path, so another fetch can be started.
					owner._serverSending = false;
				}
			}
		}

		private sealed class TickTimeFilter
		{
			public long cutoffTicks;
			internal bool IsOlderThanCutoff(OrderLine dt)
			{
				// True when the line's GetQuantity() is below cutoffTicks.
				return dt.GetQuantity() < cutoffTicks;
			}
		}

		private sealed class ItemIdFilter
		{
			public int targetId;

			internal bool MatchesId(ChannelState distributionTuple)
			{
				return distributionTuple.A() == targetId;
			}

			internal bool IsAfterId(ChannelState distributionTuple)
			{
				// True when B() is below targetId.
				return targetId > distributionTuple.B();
			}
		}

		private sealed class AlertSender
		{
			public Indicator18 owner;

			public string message;

			public string subject;

			public Lazy<byte[]> screenshot;

			internal async Task SendDiscordAlertAsync()
			{
				try
				{
					// Only Discord and e-mail take the screenshot, rendered once for the alert. Each
					// send swallows its own exceptions, so a failure never reaches the caller.
					await owner.SendDiscordTextAsync(message, screenshot);
				}
				catch (Exception)
				{
				}
			}

			internal async Task SendSlackAlertAsync()
			{
				try
				{
					// Slack, e-mail and SMS sends each swallow their own exceptions. The e-mail
					// send is synchronous and shares the same lazily built screenshot.
					await owner.SendSlackTextAsync(message);
				}
				catch (Exception)
				{
				}
			}

			internal void SendEmailAlert()
			{
				try
				{
					owner.SendEmailSmtp(message, subject, screenshot);
				}
				catch (Exception)
				{
				}
			}

			internal async Task SendSmsAlertAsync()
			{
				try
				{
					await owner.SendSmsAsync(message);
				}
				catch (Exception)
				{
				}
			}
		}

		private sealed partial class SltpAlertContext
		{
			/// <summary>
			/// Signal key and time of the pending alert that ProcessPendingAsync handles.
			/// </summary>
			public (string sig, DateTime time) pendingKey;

			public Indicator18 owner;

			[AsyncStateMachine(typeof(PendingKeyState))]
			[DebuggerStepThrough]
			internal Task ProcessPendingAsync()
			{
				// State -1 marks a machine that has not run yet. Builder.Start runs it
				// synchronously up to its first incomplete await, and the returned Task completes
				// when the machine finishes.
				PendingKeyState stateMachine = new PendingKeyState();
				stateMachine.Builder = AsyncTaskMethodBuilder.Create();
				stateMachine.Closure = this;
				stateMachine.State = -1;
				stateMachine.Builder.Start(ref stateMachine);
				return stateMachine.Builder.Task;
			}

			private sealed partial class PendingKeyState : IAsyncStateMachine
			{
				/// <summary>
				/// Current resume point: -1 before start or while running.
				/// </summary>
				public int State;

				public AsyncTaskMethodBuilder Builder;

				public SltpAlertContext Closure;

				/// <summary>
				/// Holds an exception caught inside the machine until it is handled.
				/// </summary>
				private Exception pendingError;

				/// <summary>
				/// Awaiter kept across a suspension so the machine can resume from it.
				/// </summary>
				private TaskAwaiter awaiter;
			}
		}
	}
}
