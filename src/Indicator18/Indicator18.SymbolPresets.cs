/*
 * Holds the per-symbol tuning and signal-policy side of the indicator, plus a small client path to
 * a remote event service. Price ticks are batched under a lock by BufferServerTick;
 * TickServerDetect drains that buffer at most every 1.5 s and hands a snapshot to a background
 * task, and ServerEventToPowerTrade maps returned events into PowerTradeEvent records. The preset
 * methods overwrite PlanState fields by reference: a CL, MNQ, GC, ES or NQ base preset first, then
 * an optional CL or MNQ overlay. The display and collision policies then branch on the resulting
 * PresetName. The remaining helpers resolve input integers to enums, score impulses, classify
 * regimes into bands and check per-band, per-direction cooldown anchors held in
 * signalEngine.CooldownStates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using App.Licensing;
using App.Planning;
using Contracts;
using Model;
using Trading;
using TradingPlatform.BusinessLayer;
using TradingPlatform.BusinessLayer.Utils;

namespace Indicator18
{
	public sealed partial class Indicator18 : Indicator, IVolumeAnalysisIndicator, IIndicatorHost
	{
		/// <summary>
		/// Static, so one flag is shared by every instance of this indicator in the process;
		/// TickServerDetect rewrites it on each call from the setting and the login state.
		/// </summary>
		internal static volatile bool _serverModeActive;
		/// <summary>
		/// Guards _serverTickBuf, which BufferServerTick fills and TickServerDetect snapshots and
		/// trims from different threads.
		/// </summary>
		private readonly object _serverBufLock = new object();
		/// <summary>
		/// Pending ticks in send order; capped at ServerBufMaxTicks, with further ticks dropped
		/// until a send trims the list.
		/// </summary>
		private readonly List<OrderLine> _serverTickBuf = new List<OrderLine>();
		private QuoteClient _serverClient;
		/// <summary>
		/// Set just before the background fetch starts; while it stays true, TickServerDetect
		/// starts no new send.
		/// </summary>
		private volatile bool _serverSending;
		private DateTime _lastServerSendUtc;
		/// <summary>
		/// _serverSessState is read as 1 for an accepted login and 2 for a refused one; any other
		/// value means unknown.
		/// </summary>
		private int _serverEventCount, _serverSendCount, _serverSessState;
		/// <summary>
		/// Diagnostic counters, updated with Interlocked so the diagnostic string can read them
		/// from any thread.
		/// </summary>
		private long _serverTotalTicks, _serverRawEventTotal;

		internal int ServerEventCount => System.Threading.Volatile.Read(ref _serverEventCount);

		/// <summary>
		/// Builds a one-line status string. For example, with 120 buffered ticks, 4 sends, an
		/// accepted session and 9 raw events it yields "[KT] ticks=120 sends=4 Y evts=9".
		/// </summary>
		internal string ServerDiag()
		{
			char sessionFlag = _serverSessState == 1 ? 'Y' : _serverSessState == 2 ? 'N' : '-';
			return $"[KT] ticks={System.Threading.Interlocked.Read(ref _serverTotalTicks)} sends={System.Threading.Volatile.Read(ref _serverSendCount)} {sessionFlag} evts={System.Threading.Interlocked.Read(ref _serverRawEventTotal)}";
		}

		/// <summary>
		/// Records one tick for the next server batch; the timestamp goes into the quantity slot as
		/// Unix milliseconds and the side into the rank slot, and TickServerDetect reads the
		/// timestamp back from that slot.
		/// </summary>
		private void BufferServerTick(DateTime ts, double price, double vol, int side)
		{
			long timestampMs;
			try
			{
				// DateTimeOffset rejects dates outside its range; such a tick is dropped rather
				// than sent with a bad time.
				timestampMs = new DateTimeOffset(ts.ToUniversalTime()).ToUnixTimeMilliseconds();
			}
			catch
			{
				return;
			}

			lock (_serverBufLock)
			{
				// When the buffer is full the tick is discarded without error, and the total
				// counter below is not advanced, so it counts accepted ticks only.
				if (_serverTickBuf.Count >= ServerBufMaxTicks)
					return;

				OrderLine tick = default(OrderLine);
				tick.SetQuantity(timestampMs);
				tick.SetUnitPrice(price);
				tick.SetWeight(vol);
				tick.SetRank(side);
				_serverTickBuf.Add(tick);
			}
			// Incremented outside the lock; only the counter needs to be atomic, not the list.
			System.Threading.Interlocked.Increment(ref _serverTotalTicks);
		}

		/// <summary>
		/// Called repeatedly. It refreshes the server-mode flag on every call, then at most once
		/// per 1.5 s packs the buffered ticks and the detection options and runs
		/// FetchServerEventsAsync on the thread pool.
		/// </summary>
		private void TickServerDetect()
		{
			// Server mode is active once the service accepted the login; from then on the server is
			// the only source of big-trade events (local ones after the start time are refused).
			bool active = ServerModeEnabled && _serverSessState == 1;
			// The start time is stamped only on the change from inactive to active, so repeated
			// calls while active keep the first time.
			if (active && !_serverModeActive) _serverModeStartUtc = DateTime.UtcNow;
			_serverModeActive = active;
			// The context is filled step by step below and carries the whole request to the
			// background task, so that task needs no access to this instance's fields.
			ServerDetectContext context = new ServerDetectContext();
			context.owner = this;
			if (_serverSending)
				return;

			DateTime now = DateTime.UtcNow;
			// Throttle: a send that is less than 1500 ms after the last one is skipped. The buffer
			// keeps growing until the next allowed call.
			if ((now - _lastServerSendUtc).TotalMilliseconds < 1500d)
				return;

			lock (_serverBufLock)
			{
				TickTimeFilter filter = new TickTimeFilter();
				if (_serverTickBuf.Count == 0)
					return;

				// The whole buffer is copied as the request. The list is then trimmed with the
				// predicate below, with a cutoff 300 ms before the newest tick's timestamp, so the
				// entries it keeps overlap into the next batch.
				context.requests = _serverTickBuf.ToArray();
				// Example: a newest tick at 1 700 000 000 500 ms gives a cutoff of 1 700 000 000
				// 200 ms. The last element is the newest because ticks are appended in arrival
				// order.
				filter.cutoffTicks = context.requests[context.requests.Length - 1].GetQuantity() - 300L;
				_serverTickBuf.RemoveAll(filter.IsOlderThanCutoff);
			}

			// The timestamp and busy flag are set outside the lock but before the task starts, so
			// a concurrent call sees the send as in progress.
			_lastServerSendUtc = now;
			_serverSending = true;
			System.Threading.Interlocked.Increment(ref _serverSendCount);
			context.serverKey = LicenseKey;
			context.payload = Symbol?.Name;
			context.serverAddress = "unknown";
			try
			{
				// If the fingerprint call throws, the address keeps the "unknown" text set just
				// above.
				context.serverAddress = LicenseStorage.GetMachineFingerprint();
			}
			catch
			{
			}

			// Falls back to 0.01 when the symbol is missing, has no positive tick size, or throws
			// while being read.
			double tickSize = 0.01;
			try
			{
				double symbolTickSize = Symbol?.TickSize ?? 0d;
				if (symbolTickSize > 0d)
					tickSize = symbolTickSize;
			}
			catch
			{
			}

			ShipmentOptions options = default(ShipmentOptions);
			// The interval in seconds is turned into milliseconds and clamped to at least 50 and
			// at most ServerBufMaxTicks. For example, 0.5 s gives 500, and 0.02 s gives 20, which
			// is raised to 50. Because Max is applied last, 50 wins even if the cap is below it.
			options.SetPriority(Math.Max(50, Math.Min(ServerBufMaxTicks, (int)(PowerTradeTimeIntervalSec * 1000d))));
			// The remaining options are clamped in the same way: minimum volume at least 1, delta
			// share within 0 to 1, zone height within 1 to 50 ticks.
			options.SetDistance((double)Math.Max(1, PowerTradeMinTotalVolume));
			options.SetWeight(Math.Max(0d, Math.Min(1d, PowerTradeMinDeltaPct)));
			options.SetDays(Math.Max(1, Math.Min(50, PowerTradeMaxZoneHeightTicks)));
			options.SetCost(tickSize);
			context.request = options;
			// Fire-and-forget; this method does not wait for the result or see its exceptions.
			Task.Run(new Func<Task>(context.FetchServerEventsAsync));
		}

		/// <summary>
		/// Converts a server event into the local PowerTradeEvent form and labels it with the given
		/// symbol name.
		/// </summary>
		private static PowerTradeEvent ServerEventToPowerTrade(ServerEvent e, string sym)
		{
			DateTime time;
			try
			{
				// A timestamp outside the DateTimeOffset range falls back to the current UTC time,
				// so the event is still delivered.
				time = DateTimeOffset.FromUnixTimeMilliseconds(e.TimestampMs).UtcDateTime;
			}
			catch
			{
				time = DateTime.UtcNow;
			}

			PowerTradeEvent trade = new PowerTradeEvent();
			trade.Label = sym;
			trade.Time = time;
			trade.Total = e.Price;
			trade.Minimum = e.LowPrice;
			trade.Maximum = e.HighPrice;
			// Delta4 holds total volume (buy plus sell); the separate sides go into Ratio and
			// Bias.
			trade.Delta4 = e.BuyVolume + e.SellVolume;
			trade.Ratio = e.BuyVolume;
			trade.Bias = e.SellVolume;
			trade.Strength = e.Delta;
			trade.Count = e.Side;
			// The fixed values for Multiplier, Mode and Scale are the same for every
			// server-sourced event.
			trade.Multiplier = 1;
			trade.Mode = 0;
			trade.Scale = 0d;
			return trade;
		}

		/// <summary>
		/// Tries progressively looser ways to read a bar duration in minutes out of an unknown
		/// metadata object, stopping at the first that succeeds. The order is TimeSpan, plain
		/// number, the listed properties, then text.
		/// </summary>
		private static bool TryConvertMetadataValueToMinutes(object value, out double minutes)
		{
			minutes = 0d;
			if (value == null)
				return false;

			// A negative TimeSpan counts by magnitude, so −5 min gives 5. A zero span returns
			// false here and does not fall through to the later checks.
			if (value is TimeSpan ts)
			{
				minutes = Math.Abs(ts.TotalMinutes);
				return minutes > 0d;
			}

			if (TryConvertNumericToMinutes(value, out minutes))
				return true;

			Type type = value.GetType();
			// The properties are probed in this order; the first one whose value converts to
			// 1–1440 minutes wins, and missing or throwing properties yield null and are skipped.
			string[] propertyNames = { "BarSize", "BarTimePeriod", "BarDuration", "BarInterval", "TimePeriod", "Duration" };
			for (int i = 0; i < propertyNames.Length; i++)
			{
				object propertyValue = GetReflectedPropertyValue(value, propertyNames[i]);
				if (TryConvertNumericToMinutes(propertyValue, out minutes))
					return true;
			}

			// As the last resort, the type name and the value's string form are joined and scanned
			// for digits by TryParseMinutesFromMetadataText.
			return TryParseMinutesFromMetadataText(type.Name + " " + value, out minutes);
		}

		private static bool TryConvertNumericToMinutes(object value, out double minutes)
		{
			minutes = 0d;
			if (value == null)
				return false;

			try
			{
				minutes = Convert.ToDouble(value);
			}
			catch
			{
				minutes = 0d;
				return false;
			}

			return minutes > 0d && minutes <= 24d * 60d;
		}


		/// <summary>
		/// Maps text to 15, 5, 3 or 1 minutes by substring search. The first matching group wins,
		/// so the larger values are tested first.
		/// </summary>
		private static bool TryParseMinutesFromMetadataText(string text, out double minutes)
		{
			minutes = 0d;
			if (string.IsNullOrWhiteSpace(text))
				return false;

			string normalized = text.ToUpperInvariant();
			// Because "15" is tested before "5", "M15" gives 15 rather than 5. Any text containing
			// a 5, 3 or 1 anywhere also matches its group, so "M30" gives 3.
			if (normalized.Contains("M15") || normalized.Contains("T15") || normalized.Contains("15"))
			{
				minutes = 15d;
				return true;
			}
			if (normalized.Contains("M5") || normalized.Contains("T5") || normalized.Contains("5"))
			{
				minutes = 5d;
				return true;
			}
			if (normalized.Contains("M3") || normalized.Contains("T3") || normalized.Contains("3"))
			{
				minutes = 3d;
				return true;
			}
			if (normalized.Contains("M1") || normalized.Contains("T1") || normalized.Contains("1T") || normalized.Contains("1"))
			{
				minutes = 1d;
				return true;
			}

			// Text with none of the digits 1, 3, 5 or 15 gives false with minutes left at 0.
			return false;
		}

		/// <summary>
		/// Reads a public instance property by name through reflection. A null target, a blank
		/// name, a missing property or a getter that throws all give null.
		/// </summary>
		private static object GetReflectedPropertyValue(object target, string propertyName)
		{
			if (target == null || string.IsNullOrWhiteSpace(propertyName))
				return null;

			try
			{
				return target.GetType().GetProperty(propertyName)?.GetValue(target, null);
			}
			catch
			{
				return null;
			}
		}



		/// <summary>
		/// In Trader display mode, sets the failure-label collision shift parameters by preset
		/// family. It then always writes a summary of whatever values the config ends with.
		/// </summary>
		private void ApplyStrongFailureLabelCollisionPolicy(ref PlanState config)
		{
			if (ResolveDisplayPolicyMode() == DisplayPolicyMode.Trader)
			{
				// Family and upper-cased name are derived the same way as in ApplyDisplayPolicy,
				// so the two policies branch on the same preset.
				string presetFamily = ResolvePresetFamilyName(config.PresetName);
				string upperPreset = string.IsNullOrWhiteSpace(config.PresetName) ? string.Empty : config.PresetName.ToUpperInvariant();
				// The specific "FULL" and "AGGRESSIVE" variants are tested before their plain
				// families; otherwise the plain branch would catch them first.
				if (presetFamily == DomScalpPresetProfiles.PresetNameCl && upperPreset.Contains("FULL"))
				{
				config.EnableFailureLabelCollisionShift = true;
				config.FailureLabelCollisionTickSizeOverride = BocpdDefaultHazardRateFast;
				config.FailureLabelCollisionMaxStrongTicks = 2;
				config.FailureLabelCollisionCooldownBars = 3;
				config.FailureLabelCollisionSeverityBoost = 3;
				}
				else if (presetFamily == DomScalpPresetProfiles.PresetNameCl)
				{
				config.EnableFailureLabelCollisionShift = true;
				config.FailureLabelCollisionTickSizeOverride = BocpdDefaultHazardRateFast;
				config.FailureLabelCollisionMaxStrongTicks = 2;
				config.FailureLabelCollisionCooldownBars = 3;
				config.FailureLabelCollisionSeverityBoost = 3;
				}
				else if (presetFamily == DomScalpPresetProfiles.PresetNameMnq && upperPreset.Contains("AGGRESSIVE"))
				{
				config.EnableFailureLabelCollisionShift = true;
				config.FailureLabelCollisionTickSizeOverride = BocpdDualScaleBoost;
				config.FailureLabelCollisionMaxStrongTicks = 2;
				config.FailureLabelCollisionCooldownBars = 5;
				config.FailureLabelCollisionSeverityBoost = 5;
				}
				else if (presetFamily == DomScalpPresetProfiles.PresetNameMnq)
				{
				config.EnableFailureLabelCollisionShift = true;
				config.FailureLabelCollisionTickSizeOverride = 0.05;
				config.FailureLabelCollisionMaxStrongTicks = 2;
				config.FailureLabelCollisionCooldownBars = 4;
				config.FailureLabelCollisionSeverityBoost = 4;
				}
				else if (presetFamily == DomScalpPresetProfiles.PresetNameNq)
				{
				config.EnableFailureLabelCollisionShift = true;
				config.FailureLabelCollisionTickSizeOverride = 0.05;
				config.FailureLabelCollisionMaxStrongTicks = 2;
				config.FailureLabelCollisionCooldownBars = 4;
				config.FailureLabelCollisionSeverityBoost = 4;
				}
			}

			// Example summary: "enabled=Y, tickSizeOverride=0.05, maxStrongTicks=2,
			// cooldownBars=4, severityBoost=4;". In Research mode it shows the values left over
			// from earlier steps.
			config.FailureLabelCollisionSummary =
				"enabled=" + (config.EnableFailureLabelCollisionShift ? "Y" : "N") +
				", tickSizeOverride=" + config.FailureLabelCollisionTickSizeOverride.ToString("0.00") +
				", maxStrongTicks=" + config.FailureLabelCollisionMaxStrongTicks +
				", cooldownBars=" + config.FailureLabelCollisionCooldownBars +
				", severityBoost=" + config.FailureLabelCollisionSeverityBoost +
				";";
		}


		/// <summary>
		/// The attribute arguments give display name, sort order, minimum, maximum, step and
		/// decimal places; ResolvePresetMode maps the stored integer to an enum.
		/// </summary>
		[InputParameter("Preset mode (0-6)", 2269, 0, 6, 1, 0)] public int PresetMode = 0;
		/// <summary>
		/// Each variants array pairs a label with the integer that is stored for it.
		/// </summary>
		[InputParameter("CL profile", 2270, variants: new object[] { "Auto", 0, "Conservative", 1 })] public int CLProfileMode = 0;
		[InputParameter("MNQ profile", 2271, variants: new object[] { "Auto", 0, "Aggressive", 1 })] public int MNQProfileMode = 0;
		[InputParameter("One-minute suppression", 2272, variants: new object[] { "Auto", 0, "Force on", 1, "Force off", 2 })] public int OneMinuteSuppressionModeInput = 0;
		[InputParameter("Indicator surface", 2273, variants: new object[] { "Scalp internals", 0, "Execution refinement", 1 })] public int IndicatorSurfaceModeInput = 0;
		[InputParameter("Live bar handling", 2274, variants: new object[] { "Update only", 0, "Update and append", 1, "Replay and replace", 2 })] public int LiveBarModeInput = 0;
		[InputParameter("Composite session", 2275, variants: new object[] { "Auto", 0, "RTH only", 1, "All sessions", 2 })] public int CompositeSessionModeInput = 0;
		[InputParameter("Display policy", 2276, variants: new object[] { "Research", 0, "Trader", 1 })] public int DisplayPolicyModeInput = 0;
		[InputParameter("Weak signal display", 2277, variants: new object[] { "Offset labels", 0, "Debug only", 1, "Hidden", 2, "Show only", 3 })] public int WeakDisplayMode = 0;
		/// <summary>
		/// Number of ticks used by ApplyReferenceOffset, signed: a positive value moves the price
		/// with the signal direction and a negative one against it.
		/// </summary>
		[InputParameter("Reference price offset (ticks)", 2278, -50, 50, 1, 0)] public int ReferencePriceOffsetTicks = 0;
		/// <summary>
		/// Capacities and lookbacks are bounded by the attribute to the ranges 10–5000 and 1–500.
		/// </summary>
		[InputParameter("Max signals painted", 2279, 10, 5000, 10, 0)] public int MaxPaintSignals = 300;
		[InputParameter("Weak signal history capacity", 2280, 10, 5000, 10, 0)] public int WeakHistoryCapacity = 200;
		[InputParameter("Strong signal history capacity", 2281, 10, 5000, 10, 0)] public int StrongHistoryCapacity = 200;
		[InputParameter("Weak summary lookback (signals)", 2282, 1, 500, 1, 0)] public int WeakSummaryLookbackCount = 20;
		[InputParameter("Strong summary lookback (signals)", 2283, 1, 500, 1, 0)] public int StrongSummaryLookbackCount = 20;
		[InputParameter("Show bar coloring", 2284)] public bool ShowBarColoring = true;
		[InputParameter("Show panel", 2285)] public bool ShowPanel = true;
		[InputParameter("Compact trading panel", 2286)] public bool CompactTradingPanel = false;
		/// <summary>
		/// Factors between 0 and 1 with two decimals.
		/// </summary>
		[InputParameter("Live preview event confidence factor", 2287, 0, 1, 0.05, 2)] public double LivePreviewEventConfidenceMultiplier = 0.7;
		[InputParameter("Live preview structural confidence factor", 2288, 0, 1, 0.05, 2)] public double LivePreviewStructuralConfidenceMultiplier = 0.85;

		/// <summary>
		/// The Resolve methods below translate stored input integers into enums. Any unlisted value
		/// falls back to the first or Auto choice rather than throwing.
		/// </summary>
		private PresetMode2 ResolvePresetMode()
		{
			switch (PresetMode)
			{
				// The default case comes first in the source, but it still matches only values
				// outside 1–6, so 0 and out-of-range inputs both give CompareRelaxed.
				default:
					return PresetMode2.CompareRelaxed;
				case 1:
					return PresetMode2.CompareStrict;
				case 2:
					return PresetMode2.ObserveRelaxed;
				case 3:
					return PresetMode2.ObserveStrict;
				case 4:
					return PresetMode2.CompareAggressive;
				case 5:
					return PresetMode2.CompareConservative;
				case 6:
					return PresetMode2.ObserveAggressive;
			}
		}

		private CLProfileMode2 ResolveCLProfile()
		{
			return CLProfileMode == 1 ? CLProfileMode2.Conservative : CLProfileMode2.Auto;
		}

		private OneMinuteSuppressionMode ResolveOneMinuteSuppressionMode()
		{
			if (OneMinuteSuppressionModeInput == 1)
				return OneMinuteSuppressionMode.ForceOn;
			if (OneMinuteSuppressionModeInput == 2)
				return OneMinuteSuppressionMode.ForceOff;
			return OneMinuteSuppressionMode.Auto;
		}

		private IndicatorSurfaceMode ResolveIndicatorSurfaceMode()
		{
			return IndicatorSurfaceModeInput == 1 ? IndicatorSurfaceMode.ExecutionRefinement : IndicatorSurfaceMode.ScalpInternals;
		}

		private LiveBarHandlingMode ResolveLiveBarHandlingMode()
		{
			if (LiveBarModeInput == 2)
				return LiveBarHandlingMode.ReplayReplaceLiveBar;
			if (LiveBarModeInput == 1)
				return LiveBarHandlingMode.UpdateAppend;
			return LiveBarHandlingMode.UpdateOnly;
		}

		private CompositeSessionMode ResolveCompositeSessionMode()
		{
			if (CompositeSessionModeInput == 1)
				return CompositeSessionMode.RthOnly;
			if (CompositeSessionModeInput == 2)
				return CompositeSessionMode.AllSession;
			return CompositeSessionMode.Auto;
		}

		private MNQProfileMode2 ResolveMNQProfile()
		{
			return MNQProfileMode == 1 ? MNQProfileMode2.Aggressive : MNQProfileMode2.Auto;
		}

		/// <summary>
		/// Only 1 selects Trader; every other value, including an out-of-range one, is treated as
		/// Research.
		/// </summary>
		private DisplayPolicyMode ResolveDisplayPolicyMode()
		{
			return DisplayPolicyModeInput == 1 ? DisplayPolicyMode.Trader : DisplayPolicyMode.Research;
		}

		/// <summary>
		/// 1, 2 and 3 map to DebugOnly, Hidden and ShowOnly; anything else gives OffsetLabels.
		/// </summary>
		private SignalPhase ResolveWeakDisplayMode()
		{
			if (WeakDisplayMode == 1)
				return SignalPhase.DebugOnly;
			if (WeakDisplayMode == 2)
				return SignalPhase.Hidden;
			if (WeakDisplayMode == 3)
				return SignalPhase.ShowOnly;
			return SignalPhase.OffsetLabels;
		}

		private static bool ShouldShowWeakOnChart(SignalPhase mode)
		{
			// DebugOnly는 차트 서브윈도우에는 표시하지 않는다.
			return mode == SignalPhase.OffsetLabels || mode == SignalPhase.ShowOnly;
		}

		/// <summary>
		/// Maps 1, 2 and 3 to StrongWins, FailureWins and Balanced; any other integer turns the
		/// policy off.
		/// </summary>
		private static FailureClass ResolveStrongFailureConflictPolicy(int raw)
		{
			if (raw == 1)
				return FailureClass.StrongWins;
			if (raw == 2)
				return FailureClass.FailureWins;
			if (raw == 3)
				return FailureClass.Balanced;
			return FailureClass.Off;
		}

		/// <summary>
		/// First copies the user's display inputs into the config. In Trader mode it then replaces
		/// them with a fixed layout chosen by preset family.
		/// </summary>
		private void ApplyDisplayPolicy(ref PlanState config)
		{
			config.WeakDisplayModeResolved = ResolveWeakDisplayMode();
			config.ShowWeakLabelsInChart = ShowWeakLabels;
			config.ShowWeakSummaryInPanel = ShowWeakSummaryInPanel;
			config.ShowStrongSummaryInPanel = ShowStrongSummaryInPanel;
			config.EnableStrongAlerts = EnableStrongAlerts;
			config.DisplayPolicySummary = "유저 오버라이드";

			// In Research mode the user values stay, and the conflict-policy fields are left as
			// they were before this call.
			if (ResolveDisplayPolicyMode() != DisplayPolicyMode.Trader)
				return;

			// A preset name that carries an overlay suffix still starts with its base family, so
			// it resolves to that family.
			string presetFamily = ResolvePresetFamilyName(config.PresetName);
			string upperPreset = string.IsNullOrWhiteSpace(config.PresetName) ? string.Empty : config.PresetName.ToUpperInvariant();
			// The more specific variants ("FULL" for CL, "AGGRESSIVE" for MNQ) come before their
			// plain family branch, which would otherwise match them too.
			if (presetFamily == DomScalpPresetProfiles.PresetNameCl && upperPreset.Contains("FULL"))
			{
				config.WeakDisplayModeResolved = SignalPhase.DebugOnly;
				config.ShowWeakLabelsInChart = false;
				config.ShowWeakSummaryInPanel = true;
				config.ShowStrongSummaryInPanel = true;
				config.EnableStrongAlerts = true;
				config.StrongFailureConflictPolicyResolved = FailureClass.StrongWins;
				config.StrongFailureConflictSummary = "강신호 우선";
				config.DisplayPolicyDetail = "weak=debug, strong=alert";
				config.DisplayPolicySummary = "TST ES Aggressive";
			}
			else if (presetFamily == DomScalpPresetProfiles.PresetNameMnq && upperPreset.Contains("AGGRESSIVE"))
			{
				config.WeakDisplayModeResolved = SignalPhase.ShowOnly;
				config.ShowWeakLabelsInChart = true;
				config.ShowWeakSummaryInPanel = false;
				config.ShowStrongSummaryInPanel = true;
				config.EnableStrongAlerts = true;
				config.StrongFailureConflictPolicyResolved = FailureClass.FailureWins;
				config.StrongFailureConflictSummary = "균형";
				config.DisplayPolicyDetail = "weak=chart, strong=alert";
				config.DisplayPolicySummary = "TST MNQ Aggressive";
			}
			else if (presetFamily == DomScalpPresetProfiles.PresetNameCl)
			{
				config.WeakDisplayModeResolved = SignalPhase.DebugOnly;
				config.ShowWeakLabelsInChart = false;
				config.ShowWeakSummaryInPanel = true;
				config.ShowStrongSummaryInPanel = true;
				config.EnableStrongAlerts = true;
				config.StrongFailureConflictPolicyResolved = FailureClass.StrongWins;
				config.StrongFailureConflictSummary = "강신호 우선";
				config.DisplayPolicyDetail = "weak=debug, strong=alert";
				config.DisplayPolicySummary = "TST ES";
			}
			else if (presetFamily == DomScalpPresetProfiles.PresetNameMnq)
			{
				config.WeakDisplayModeResolved = SignalPhase.OffsetLabels;
				config.ShowWeakLabelsInChart = false;
				config.ShowWeakSummaryInPanel = true;
				config.ShowStrongSummaryInPanel = true;
				config.EnableStrongAlerts = true;
				config.StrongFailureConflictPolicyResolved = FailureClass.StrongWins;
				config.StrongFailureConflictSummary = "강신호 우선";
				config.DisplayPolicyDetail = "weak=offset, strong=alert";
				config.DisplayPolicySummary = "TST MNQ";
			}
			else
			{
				config.DisplayPolicySummary = "TST 운영형";
			}
		}


		/// <summary>
		/// Writes a complete CL base profile into the config and then the non-conservative CL
		/// composite settings. It should run before any overlay, because an overlay appends to
		/// PresetName and overwrites these fields.
		/// </summary>
		private static void ApplyCLPreset(ref PlanState config, string presetName)
		{
			config.PresetName = presetName;
			config.VolumeBinSize = 2.4;
			config.AbsorptionMinAttackVolume = 5.1;
			config.AbsorptionDefendVolume = 6.6;
			config.RloBreakoutVolume = 3.5;

			config.EdgePocVolume = 25.0;
			config.ExtremeInternalPocVolume = 46.0;

			config.AbsorptionMinAttackPercent = 4.8;
			config.AbsorptionMaintainRatio = 0.89;
			config.RloBreakoutRatio = 0.94;

			config.CvdWeakThreshold = 0.68;
			config.CvdActiveThreshold = 0.80;
			config.CvdStrongThreshold = 1.20;

			config.RloWeakThreshold = 0.67;
			config.RloActiveThreshold = 0.80;
			config.RloStrongThreshold = 1.32;

			config.RElWeakThreshold = 1.18;
			config.RElActiveThreshold = 1.32;
			config.RElStrongThreshold = 1.05;

			config.MinImbalanceRun = RP_VK_SHIFT;
			config.ConfirmCooldownBarsStrong = 5;
			config.ConfirmCooldownBarsWeak = 4;
			config.ConfirmCooldownBarsActive = 5;
			config.AlertCooldownBars = 10;
			// Only the CL and MNQ base presets set composite fields; GC, ES and NQ leave them as
			// they were.
			ApplyCLCompositePreset(ref config, false);
		}

		/// <summary>
		/// MNQ base profile: lower thresholds and shorter cooldowns than CL, then the
		/// non-aggressive MNQ composite settings.
		/// </summary>
		private static void ApplyMNQPreset(ref PlanState config, string presetName)
		{
			config.PresetName = presetName;
			config.VolumeBinSize = 2.7;
			config.AbsorptionMinAttackVolume = 5.3;
			config.AbsorptionDefendVolume = 7.0;
			config.RloBreakoutVolume = 3.0;

			config.EdgePocVolume = 29.0;
			config.ExtremeInternalPocVolume = 33.0;

			config.AbsorptionMinAttackPercent = 3.6;
			config.AbsorptionMaintainRatio = 0.83;
			config.RloBreakoutRatio = 0.90;

			config.CvdWeakThreshold = 0.58;
			config.CvdActiveThreshold = 0.66;
			config.CvdStrongThreshold = 0.98;

			config.RloWeakThreshold = 0.57;
			config.RloActiveThreshold = 0.66;
			config.RloStrongThreshold = 1.05;

			config.RElWeakThreshold = 0.96;
			config.RElActiveThreshold = 1.05;
			config.RElStrongThreshold = 1.07;

			config.MinImbalanceRun = 10;
			config.ConfirmCooldownBarsStrong = 3;
			config.ConfirmCooldownBarsWeak = 3;
			config.ConfirmCooldownBarsActive = 3;
			config.AlertCooldownBars = 5;
			ApplyMNQCompositePreset(ref config, false);
		}


		/// <summary>
		/// GC base profile; it has no composite step, so composite fields keep any earlier values.
		/// </summary>
		private static void ApplyGCPreset(ref PlanState config, string presetName)
		{
			config.PresetName = presetName;
			config.VolumeBinSize = 2.3;
			config.AbsorptionMinAttackVolume = 4.4;
			config.AbsorptionDefendVolume = 6.3;
			config.RloBreakoutVolume = 3.1;

			config.EdgePocVolume = 26.0;
			config.ExtremeInternalPocVolume = 39.0;

			config.AbsorptionMinAttackPercent = 4.2;
			config.AbsorptionMaintainRatio = 0.87;
			config.RloBreakoutRatio = 0.92;

			config.CvdWeakThreshold = 0.56;
			config.CvdActiveThreshold = 0.66;
			config.CvdStrongThreshold = 1.08;

			config.RloWeakThreshold = 0.56;
			config.RloActiveThreshold = 0.66;
			config.RloStrongThreshold = 1.16;

			config.RElWeakThreshold = 1.08;
			config.RElActiveThreshold = 1.16;
			config.RElStrongThreshold = 1.05;

			config.MinImbalanceRun = DomSvaDiskCap;
			config.ConfirmCooldownBarsStrong = 3;
			config.ConfirmCooldownBarsWeak = 2;
			config.ConfirmCooldownBarsActive = 3;
			config.AlertCooldownBars = 6;
		}

		/// <summary>
		/// ES base profile; the maintain ratio comes from the shared AbsorptionCMaintainRatio
		/// constant rather than a literal.
		/// </summary>
		private static void ApplyESPreset(ref PlanState config, string presetName)
		{
			config.PresetName = presetName;
			config.VolumeBinSize = 2.4;
			config.AbsorptionMinAttackVolume = 4.8;
			config.AbsorptionDefendVolume = 6.6;
			config.RloBreakoutVolume = 3.3;

			config.EdgePocVolume = 29.0;
			config.ExtremeInternalPocVolume = 35.0;

			config.AbsorptionMinAttackPercent = 4.0;
			config.AbsorptionMaintainRatio = AbsorptionCMaintainRatio;
			config.RloBreakoutRatio = 0.91;

			config.CvdWeakThreshold = 0.54;
			config.CvdActiveThreshold = 0.63;
			config.CvdStrongThreshold = 1.04;

			config.RloWeakThreshold = 0.54;
			config.RloActiveThreshold = 0.63;
			config.RloStrongThreshold = 1.12;

			config.RElWeakThreshold = 1.04;
			config.RElActiveThreshold = 1.12;
			config.RElStrongThreshold = 1.05;

			config.MinImbalanceRun = 11;
			config.ConfirmCooldownBarsStrong = 2;
			config.ConfirmCooldownBarsWeak = 2;
			config.ConfirmCooldownBarsActive = 2;
			config.AlertCooldownBars = 5;
		}


		/// <summary>
		/// NQ base profile; one constant serves both the Rlo strong and REl active thresholds.
		/// </summary>
		private static void ApplyNQPreset(ref PlanState config, string presetName)
		{
			config.PresetName = presetName;
			config.VolumeBinSize = 2.9;
			config.AbsorptionMinAttackVolume = 5.5;
			config.AbsorptionDefendVolume = 7.6;
			config.RloBreakoutVolume = 3.3;

			config.EdgePocVolume = 31.0;
			config.ExtremeInternalPocVolume = 33.0;

			config.AbsorptionMinAttackPercent = 3.7;
			config.AbsorptionMaintainRatio = 0.83;
			config.RloBreakoutRatio = 0.90;

			config.CvdWeakThreshold = 0.53;
			config.CvdActiveThreshold = 0.62;
			config.CvdStrongThreshold = 1.02;

			config.RloWeakThreshold = 0.53;
			config.RloActiveThreshold = 0.62;
			config.RloStrongThreshold = PullbackB_VolumeRatio;

			config.RElWeakThreshold = 1.02;
			config.RElActiveThreshold = PullbackB_VolumeRatio;
			config.RElStrongThreshold = 1.06;

			config.MinImbalanceRun = 10;
			config.ConfirmCooldownBarsStrong = 2;
			config.ConfirmCooldownBarsWeak = 2;
			config.ConfirmCooldownBarsActive = 2;
			config.AlertCooldownBars = 5;
		}

		/// <summary>
		/// Applied on top of a base preset. It appends a suffix so the name keeps its base prefix,
		/// overwrites the core thresholds with stricter values, and switches composites to the
		/// conservative set.
		/// </summary>
		private static void ApplyCLConservativeOverlay(ref PlanState config)
		{
			// String concatenation treats a null name as empty, so the result is then just the
			// suffix.
			config.PresetName += " | CL Conservative";
			config.VolumeBinSize = 2.8;
			config.AbsorptionMinAttackVolume = 5.7;
			config.AbsorptionDefendVolume = 7.4;
			config.RloBreakoutVolume = 3.8;

			config.EdgePocVolume = ModeInactiveThreshold;
			config.ExtremeInternalPocVolume = 46.0;

			config.AbsorptionMinAttackPercent = 5.2;
			config.AbsorptionMaintainRatio = 0.91;
			config.RloBreakoutRatio = 0.95;

			config.CvdWeakThreshold = 0.74;
			config.CvdActiveThreshold = 0.86;
			config.CvdStrongThreshold = 1.28;

			config.RloWeakThreshold = 0.73;
			config.RloActiveThreshold = 0.86;
			config.RloStrongThreshold = 1.42;

			config.RElWeakThreshold = 1.26;
			config.RElActiveThreshold = 1.42;
			config.RElStrongThreshold = PullbackB_VolumeRatio;

			config.MinImbalanceRun = TG_TRAIL_N;
			config.ConfirmCooldownBarsStrong = 6;
			config.ConfirmCooldownBarsWeak = 5;
			config.ConfirmCooldownBarsActive = 6;
			config.AlertCooldownBars = DomSvaDiskCap;
			ApplyCLCompositePreset(ref config, true);
		}

		/// <summary>
		/// Aggressive MNQ overlay: a suffix is appended, thresholds and cooldowns are lowered, and
		/// the aggressive composite set is applied.
		/// </summary>
		private static void ApplyMNQAggressiveOverlay(ref PlanState config)
		{
			config.PresetName += " | MNQ Aggressive";
			config.VolumeBinSize = 2.4;
			config.AbsorptionMinAttackVolume = 4.4;
			config.AbsorptionDefendVolume = 6.2;
			config.RloBreakoutVolume = 2.6;

			config.EdgePocVolume = 24.0;
			config.ExtremeInternalPocVolume = ModeInactiveThreshold;

			config.AbsorptionMinAttackPercent = 3.2;
			config.AbsorptionMaintainRatio = 0.81;
			config.RloBreakoutRatio = 0.88;

			config.CvdWeakThreshold = 0.46;
			config.CvdActiveThreshold = 0.52;
			config.CvdStrongThreshold = 0.90;

			config.RloWeakThreshold = 0.47;
			config.RloActiveThreshold = 0.52;
			config.RloStrongThreshold = 0.98;

			config.RElWeakThreshold = 0.90;
			config.RElActiveThreshold = 0.98;
			config.RElStrongThreshold = 1.03;

			config.MinImbalanceRun = 8;
			config.ConfirmCooldownBarsStrong = 1;
			config.ConfirmCooldownBarsWeak = 2;
			config.ConfirmCooldownBarsActive = 1;
			config.AlertCooldownBars = 3;
			ApplyMNQCompositePreset(ref config, true);
		}


		/// <summary>
		/// The flag picks between the two CL composite sets. Only the slow MA period and the
		/// thresholds differ; the fast period and minimum confirming metrics are the same in both.
		/// </summary>
		private static void ApplyCLCompositePreset(ref PlanState config, bool conservative)
		{
			config.CompositeFastMaPeriod = 3;
			// Example: conservative gives fast 3 and slow 7, otherwise 3 and 5.
			config.CompositeSlowMaPeriod = conservative ? 7 : 5;
			config.CompositeMinConfirmingMetrics = 3;
			config.CompositeStrongMacroThreshold = conservative ? 0.54 : 0.50;
			config.CompositeStrongMicroThreshold = conservative ? 0.64 : 0.70;
			config.CompositeStrongSpreadDepthThreshold = conservative ? 1.6 : 1.7;
			config.CompositeStrongLiquidityStressThreshold = conservative ? 0.30 : GenotypeSwingSizeCvLow;
			config.CompositeStrongFailureThreshold = conservative ? 0.54 : 0.50;
			config.CompositeEventSalvoThreshold = conservative ? 0.20 : 0.18;
		}

		/// <summary>
		/// The flag picks between the two MNQ composite sets; the slow MA period is 5 in both and
		/// the aggressive set has a faster fast MA.
		/// </summary>
		private static void ApplyMNQCompositePreset(ref PlanState config, bool aggressive)
		{
			config.CompositeFastMaPeriod = aggressive ? 2 : 3;
			config.CompositeSlowMaPeriod = 5;
			config.CompositeMinConfirmingMetrics = aggressive ? 2 : 2;
			config.CompositeStrongMacroThreshold = aggressive ? 0.46 : 0.48;
			config.CompositeStrongMicroThreshold = aggressive ? 0.82 : 0.78;
			config.CompositeStrongSpreadDepthThreshold = aggressive ? 1.95 : 1.85;
			config.CompositeStrongLiquidityStressThreshold = aggressive ? 0.20 : 0.22;
			config.CompositeStrongFailureThreshold = aggressive ? 0.44 : 0.46;
			config.CompositeEventSalvoThreshold = aggressive ? 0.14 : 0.15;
		}

		/// <summary>
		/// The symbol tests compare normalized names by prefix or by contained text, so micro and
		/// mini contracts match the same family.
		/// </summary>
		private static bool IsCLSymbol(string symbolName)
		{
			string normalized = NormalizeSymbol(symbolName);
			return normalized.StartsWith("CL") || normalized.StartsWith("MCL") || normalized.StartsWith("QM") || normalized.Contains("COMEX SMALL CRUDE") || normalized.Contains("NYMEX LIGHT CRUDE");
		}

		private static bool IsMNQSymbol(string symbolName)
		{
			string normalized = NormalizeSymbol(symbolName);
			return normalized.StartsWith("MNQ");
		}


		private static bool IsGCSymbol(string symbolName)
		{
			string normalized = NormalizeSymbol(symbolName);
			return normalized.StartsWith("GC") || normalized.StartsWith("MGC") || normalized.StartsWith("QO") || normalized.Contains("GOLD");
		}

		private static bool IsESSymbol(string symbolName)
		{
			string normalized = NormalizeSymbol(symbolName);
			return normalized.StartsWith("ES") || normalized.StartsWith("MES") || normalized.StartsWith("EP") || normalized.Contains("E-MINI S&P 500");
		}

		private static bool IsNQSymbol(string symbolName)
		{
			string normalized = NormalizeSymbol(symbolName);
			return normalized.StartsWith("NQ") || normalized.StartsWith("MYM") || normalized.Contains("NASDAQ 100");
		}


		/// <summary>
		/// Estimates the chart's bar length as the median gap between up to 9 recent bar
		/// timestamps. It also reports how many gaps are near one minute and how many gaps were
		/// used.
		/// </summary>
		private double GetEstimatedPrimaryBarMinutes(out int nearOneMinutePairs, out int sampleCount)
		{
			nearOneMinutePairs = 0;
			sampleCount = 0;
			// With fewer than 2 bars there is no gap to measure, so it returns 0 with both counts
			// at 0.
			int maxSamples = Math.Min(Count - 1, 8);
			if (maxSamples < 1)
				return 0d;

			List<double> deltas = new List<double>();
			for (int i = 0; i < maxSamples; i++)
			{
				// The absolute value makes the result the same whichever order Time returns bars
				// in. Zero gaps, for example duplicate timestamps, are skipped.
				double deltaMinutes = Math.Abs((Time(i) - Time(i + 1)).TotalMinutes);
				if (deltaMinutes <= 0d)
					continue;

				deltas.Add(deltaMinutes);
				// A gap of up to 1.2 min counts as near one minute, which leaves room for small
				// timestamp jitter.
				if (deltaMinutes <= 1.2d)
					nearOneMinutePairs++;
			}

			sampleCount = deltas.Count;
			if (sampleCount == 0)
				return 0d;

			// Median instead of mean, so a single session gap does not move the estimate. For
			// example, gaps 1, 1, 1, 60 sort to an even count with middle values 1 and 1, giving
			// 1.
			deltas.Sort();
			int medianIndex = sampleCount / 2;
			return sampleCount % 2 == 1
				? deltas[medianIndex]
				: (deltas[medianIndex - 1] + deltas[medianIndex]) * 0.5d;
		}



		/// <summary>
		/// Returns the first family constant that the upper-cased name starts with, checked in the
		/// listed order. A blank or unmatched name gives the generic family.
		/// </summary>
		private static string ResolvePresetFamilyName(string presetName)
		{
			string upper = string.IsNullOrWhiteSpace(presetName) ? string.Empty : presetName.ToUpperInvariant();
			if (upper.StartsWith(DomScalpPresetProfiles.PresetNameCl)) return DomScalpPresetProfiles.PresetNameCl;
			if (upper.StartsWith(DomScalpPresetProfiles.PresetNameMnq)) return DomScalpPresetProfiles.PresetNameMnq;
			if (upper.StartsWith(DomScalpPresetProfiles.PresetNameGc)) return DomScalpPresetProfiles.PresetNameGc;
			if (upper.StartsWith(DomScalpPresetProfiles.PresetNameEs)) return DomScalpPresetProfiles.PresetNameEs;
			if (upper.StartsWith(DomScalpPresetProfiles.PresetNameNq)) return DomScalpPresetProfiles.PresetNameNq;
			return DomScalpPresetProfiles.PresetNameGeneric;
		}


		/// <summary>
		/// Picks the price level a signal refers to, based on regime, and reports which level it
		/// chose in source. The candidates are passed to PreferPrice in the priority order written
		/// for each case.
		/// </summary>
		private static double ResolveReferencePrice(MarketRegime regime, double open, double high, double low, double close, double totalPoc, double topPoc, double middlePoc, double bottomPoc, out string source)
		{
			// Bull acceptance regimes use the top PoC and bear ones the bottom PoC. Rejection
			// impulses start from the wick-side PoC or extreme, and rejection failures use the
			// middle PoC.
			switch (regime)
			{
				case MarketRegime.AbsorptionBullImpulse:
				case MarketRegime.AbsorptionBullBurstStart:
				case MarketRegime.StackedImbalanceBull:
					source = "TOP PoC";
					return PreferPrice(topPoc, totalPoc, close, high);
				case MarketRegime.AbsorptionBearImpulse:
				case MarketRegime.AbsorptionBearBurstStart:
				case MarketRegime.StackedImbalanceBear:
					source = "BOTTOM PoC";
					return PreferPrice(bottomPoc, totalPoc, close, low);
				case MarketRegime.RejectionBearImpulse:
					source = "HIGH/TOP PoC";
					return PreferPrice(topPoc, high, totalPoc, close);
				case MarketRegime.RejectionBullImpulse:
					source = "LOW/BOTTOM PoC";
					return PreferPrice(bottomPoc, low, totalPoc, close);
				case MarketRegime.AbsorptionBearFailure:
					source = "BOTTOM PoC";
					return PreferPrice(bottomPoc, totalPoc, low, close);
				case MarketRegime.AbsorptionBullFailure:
					source = "TOP PoC";
					return PreferPrice(topPoc, totalPoc, high, close);
				case MarketRegime.RejectionBearFailure:
				case MarketRegime.RejectionBullFailure:
					source = "MID/VALUE PoC";
					return PreferPrice(middlePoc, totalPoc, close, open);
				default:
					// Mixed and any unlisted regime use the bar close.
					source = "CLOSE";
					return close;
			}
		}

		/// <summary>
		/// Score from a fixed base plus four capped terms. The sum is capped at 2.0. All terms at
		/// their caps give 0.20 + 0.90 + 0.36 + 0.44 + 0.18 = 2.08, which is cut to 2.0.
		/// </summary>
		private static double ScoreDirectionalImpulse(PlanState config, double absDeltaPercent, double basisPercent, double bodyPercent, bool breakout)
		{
			// The delta term divides by at least 0.1 so a zero config value cannot divide by zero.
			// For example, a delta of 9.6 with a threshold of 4.8 gives a ratio of 2, so the term
			// is 0.60.
			double score =
				0.20d +
				Math.Min(absDeltaPercent / Math.Max(config.AbsorptionMinAttackVolume, 0.1d), 3.0d) * 0.30d +
				Math.Min(basisPercent / 25.0d, 2.0d) * 0.18d +
				Math.Min(bodyPercent / AbsorptionMinAttackVolume, 2.0d) * 0.22d +
				(breakout ? 0.18d : 0d);
			return Math.Min(score, 2.0d);
		}

		/// <summary>
		/// Reversal version: the wick term replaces the body term and is scaled by the extreme
		/// internal PoC volume, which is floored at 1. The style term is 0.10 or a constant.
		/// </summary>
		private static double ScoreReversalImpulse(PlanState config, double absDeltaPercent, double basisPercent, double wickPercent, bool rejectionStyle)
		{
			double score =
				0.16d +
				Math.Min(absDeltaPercent / Math.Max(config.AbsorptionMinAttackVolume, 0.1d), 3.0d) * 0.28d +
				Math.Min(basisPercent / 25.0d, 2.0d) * 0.18d +
				Math.Min(wickPercent / Math.Max(config.ExtremeInternalPocVolume, 1.0d), 3.0d) * 0.26d +
				(rejectionStyle ? 0.10d : BocpdDefaultHazardRateFast);
			return Math.Min(score, 2.0d);
		}

		/// <summary>
		/// Shifts the reference price by the configured tick offset in the signal direction.
		/// </summary>
		private double ApplyReferenceOffset(double price, int signalDirection)
		{
			return ApplyReferenceOffset(price, signalDirection, ReferencePriceOffsetTicks, GetTickSize());
		}

		/// <summary>
		/// Applies the reference offset; returns the price unchanged when there is no offset, direction or valid tick size.
		/// </summary>
		private static double ApplyReferenceOffset(double price, int signalDirection, int referencePriceOffsetTicks, double tickSize)
		{
			// No offset, no direction or no positive tick size leaves the price as is. Example:
			// price 100, tick 0.25, offset 2 and direction −1 gives 99.5.
			if (referencePriceOffsetTicks == 0 || signalDirection == 0)
				return price;

			if (tickSize <= 0d)
				return price;

			return price + tickSize * referencePriceOffsetTicks * signalDirection;
		}

		/// <summary>
		/// The band is symmetric and inclusive at the edges. With threshold 0.5, a value of 0.5
		/// gives Long, −0.5 gives Short and 0.3 gives Neutral.
		/// </summary>
		private static SignalBias ToBias(double deltaPercent, double threshold)
		{
			if (deltaPercent >= threshold)
				return SignalBias.Long;
			if (deltaPercent <= -threshold)
				return SignalBias.Short;
			return SignalBias.Neutral;
		}

		/// <summary>
		/// One side wins only if it beats the other by the ratio factor and also reaches the
		/// absolute floor. Long is tested first.
		/// </summary>
		private static SignalBias ToCompositeBias(double longScore, double shortScore)
		{
			if (longScore > shortScore * PullbackB_VolumeRatio && longScore >= GenotypeSwingSizeCvLow)
				return SignalBias.Long;
			if (shortScore > longScore * PullbackB_VolumeRatio && shortScore >= GenotypeSwingSizeCvLow)
				return SignalBias.Short;
			return SignalBias.Neutral;
		}

		/// <summary>
		/// Every regime except Mixed counts as directional, failure regimes included.
		/// </summary>
		private static bool IsDirectionalRegime(MarketRegime regime)
		{
			return regime != MarketRegime.Mixed;
		}

		private static bool IsFailureRegime(MarketRegime regime)
		{
			return regime == MarketRegime.RejectionBearFailure || regime == MarketRegime.RejectionBullFailure;
		}

		/// <summary>
		/// A failed bear absorption counts toward the bull family, and a failed bull absorption
		/// toward the bear family (see the next method).
		/// </summary>
		private static bool IsBullFamily(MarketRegime regime)
		{
			return regime == MarketRegime.AbsorptionBullImpulse ||
				regime == MarketRegime.AbsorptionBullBurstStart ||
				regime == MarketRegime.StackedImbalanceBull ||
				regime == MarketRegime.RejectionBullImpulse ||
				regime == MarketRegime.AbsorptionBearFailure;
		}

		private static bool IsBearFamily(MarketRegime regime)
		{
			return regime == MarketRegime.AbsorptionBearImpulse ||
				regime == MarketRegime.AbsorptionBearBurstStart ||
				regime == MarketRegime.StackedImbalanceBear ||
				regime == MarketRegime.RejectionBearImpulse ||
				regime == MarketRegime.AbsorptionBullFailure;
		}

		/// <summary>
		/// Acceptance families keep only the absorption and stacked-imbalance regimes of one side.
		/// Rejections and failures are left out.
		/// </summary>
		private static bool IsBullAcceptanceFamily(MarketRegime regime)
		{
			return regime == MarketRegime.AbsorptionBullImpulse ||
				regime == MarketRegime.AbsorptionBullBurstStart ||
				regime == MarketRegime.StackedImbalanceBull;
		}

		private static bool IsBearAcceptanceFamily(MarketRegime regime)
		{
			return regime == MarketRegime.AbsorptionBearImpulse ||
				regime == MarketRegime.AbsorptionBearBurstStart ||
				regime == MarketRegime.StackedImbalanceBear;
		}

		/// <summary>
		/// Groups regimes into bands. Each band mixes both sides, for example a bull absorption and
		/// a bear rejection impulse share Impulse. Mixed and the rejection failures fall to
		/// Observe.
		/// </summary>
		private static SignalBand ResolveSignalBand(MarketRegime regime)
		{
			switch (regime)
			{
				case MarketRegime.AbsorptionBullImpulse:
				case MarketRegime.AbsorptionBullBurstStart:
				case MarketRegime.RejectionBearImpulse:
				case MarketRegime.AbsorptionBullFailure:
				case MarketRegime.StackedImbalanceBull:
					return SignalBand.Impulse;
				case MarketRegime.AbsorptionBearImpulse:
				case MarketRegime.AbsorptionBearBurstStart:
				case MarketRegime.RejectionBullImpulse:
				case MarketRegime.AbsorptionBearFailure:
				case MarketRegime.StackedImbalanceBear:
					return SignalBand.Failure;
				default:
					return SignalBand.Observe;
			}
		}

		/// <summary>
		/// Maps each band to a config threshold field; the default branch covers values other than
		/// the three named bands.
		/// </summary>
		private static double GetActiveThresholdForBand(PlanState config, SignalBand band)
		{
			switch (band)
			{
				case SignalBand.Impulse:
					return config.CvdActiveThreshold;
				case SignalBand.Observe:
					return config.RloWeakThreshold;
				case SignalBand.Failure:
					return config.RloActiveThreshold;
				default:
					return config.CvdWeakThreshold;
			}
		}

		private static double GetStrongThresholdForBand(PlanState config, SignalBand band)
		{
			switch (band)
			{
				case SignalBand.Impulse:
					return config.RElActiveThreshold;
				case SignalBand.Observe:
					return config.RElWeakThreshold;
				case SignalBand.Failure:
					return config.RloStrongThreshold;
				default:
					return config.CvdStrongThreshold;
			}
		}

		/// <summary>
		/// Instance form that checks the signal cooldown against the engine's live cooldown array.
		/// </summary>
		private bool IsAllowedByBandSignalCooldown(int absIndex, SignalBand band, int signalDirection, PlanState config)
		{
			return IsAllowedByBandSignalCooldown(absIndex, band, signalDirection, config, signalEngine.CooldownStates);
		}

		/// <summary>
		/// Alert cooldown uses the band's alert anchor for the direction and the single
		/// AlertCooldownBars value for every band. The band must be a valid index, because the
		/// state is read without a bounds check.
		/// </summary>
		private bool IsAllowedByBandAlertCooldown(int absIndex, SignalBand band, int signalDirection, PlanState config)
		{
			CooldownState state = GetBandCooldownState(band);
			int anchorAbsIndex = GetAlertCooldownAnchorAbsIndex(state, signalDirection);
			return IsAllowedByCooldownAnchor(absIndex, anchorAbsIndex, config.AlertCooldownBars, signalDirection);
		}

		/// <summary>
		/// Static core, so it can be run against any cooldown array. A null array or a band outside
		/// it skips the cooldown and allows the signal whenever a direction is given.
		/// </summary>
		private static bool IsAllowedByBandSignalCooldown(int absIndex, SignalBand band, int signalDirection, PlanState config, CooldownState[] cooldownStates)
		{
			if (cooldownStates == null || (int)band < 0 || (int)band >= cooldownStates.Length)
				return signalDirection != 0;

			// Bar counts per band: Impulse uses the strong cooldown, Observe the weak one and
			// Failure the active one.
			int cooldownBars = GetCooldownBarsForBand(config, band);
			CooldownState state = cooldownStates[(int)band];
			int anchorAbsIndex = GetSignalCooldownAnchorAbsIndex(state, signalDirection);
			return IsAllowedByCooldownAnchor(absIndex, anchorAbsIndex, cooldownBars, signalDirection);
		}

		private static int GetCooldownBarsForBand(PlanState config, SignalBand band)
		{
			switch (band)
			{
				case SignalBand.Impulse:
					return config.ConfirmCooldownBarsStrong;
				case SignalBand.Observe:
					return config.ConfirmCooldownBarsWeak;
				case SignalBand.Failure:
					return config.ConfirmCooldownBarsActive;
				default:
					return config.ConfirmCooldownBarsWeak;
			}
		}

		/// <summary>
		/// Records absIndex as the signal anchor for this band and direction, which later cooldown
		/// checks measure from.
		/// </summary>
		private void MarkSignalBandIndex(int absIndex, SignalBand band, int signalDirection)
		{
			// The ref local writes the anchor directly into the engine's array slot.
			ref CooldownState state = ref GetBandCooldownStateRef(band);
			SetSignalCooldownAnchorAbsIndex(ref state, signalDirection, absIndex);
		}

		private void MarkAlertBandIndex(int absIndex, SignalBand band, int signalDirection)
		{
			ref CooldownState state = ref GetBandCooldownStateRef(band);
			SetAlertCooldownAnchorAbsIndex(ref state, signalDirection, absIndex);
		}

		/// <summary>
		/// Read-only access to a band's state by index; writes go through GetBandCooldownStateRef.
		/// </summary>
		private CooldownState GetBandCooldownState(SignalBand band)
		{
			return signalEngine.CooldownStates[(int)band];
		}

		private ref CooldownState GetBandCooldownStateRef(SignalBand band)
		{
			return ref signalEngine.CooldownStates[(int)band];
		}
	}
}
