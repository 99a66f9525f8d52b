/*
 * Turns bars fed one at a time into key-level alert entries (previous day, week and month; opening
 * range; initial balance; Asia and London sessions). It also drives the license gate, trial
 * registration and update checks, draws the license watermark and trial prompt, and builds
 * multi-timeframe freshness figures and status text. FeedKeyLevelsSessionRange accumulates per-day
 * range state that AddRangeKeyLevels and AddGlobexKeyLevels later read. License state sits in a
 * LicenseManager that StartLicenseValidationAsync creates lazily; the validity, status and
 * watermark code reads only its cached result. Trial registration and update checks run on
 * background tasks, throttled under locks, and publish their results through shared flags and
 * fields that the drawing code reads.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using App.Licensing;
using App.Planning;
using Contracts;
using TelvaVia;
using Trading;
using TradingPlatform.BusinessLayer;
using TradingPlatform.BusinessLayer.Chart;
using TextResources = global::Resources.TextResources;

namespace Indicator18
{
    public sealed partial class Indicator18 : Indicator, IVolumeAnalysisIndicator, IIndicatorHost
    {
        [InputParameter("Key levels: previous day", 2259)] public bool KeyLevelPrevDayEnabled = true;
        [InputParameter("Key levels: previous week", 2260)] public bool KeyLevelPrevWeekEnabled = true;
        [InputParameter("Key levels: previous month", 2261)] public bool KeyLevelPrevMonthEnabled = true;
        [InputParameter("Key levels: opening range", 2262)] public bool KeyLevelOpeningRangeEnabled = true;
        /// <summary>
        /// The parameter allows 5 to 240 minutes in steps of 5. FeedKeyLevelsSessionRange also
        /// clamps the value to at least 5.
        /// </summary>
        [InputParameter("Key levels: opening range minutes", 2263, 5, 240, 5, 0)] public int KeyLevelOpeningRangeMinutes = 30;
        [InputParameter("Key levels: initial balance", 2264)] public bool KeyLevelInitialBalanceEnabled = true;
        [InputParameter("Key levels: Asia and London sessions", 2265)] public bool KeyLevelGlobexEnabled = true;
        [InputParameter("License key", 2266)] public string LicenseKey = string.Empty;
        /// <summary>
        /// Releasing the license needs this flag and ConfirmReleaseLicense both set.
        /// HandleLicenseDeactivateRequest clears a confirmation that arrives without this flag.
        /// </summary>
        [InputParameter("Deactivate this machine", 2267)] public bool DeactivateThisMachine = false;
        [InputParameter("Confirm license release", 2268)] public bool ConfirmReleaseLicense = false;
        private const string LicenseProductCode = "";
        /// <summary>This build's version (major.minor.build), compared with the server's latest release.</summary>
        internal string Version => typeof(Indicator18).Assembly.GetName().Version?.ToString(3);
        /// <summary>
        /// Created on first use by StartLicenseValidationAsync and set to null after deactivation.
        /// Every reader copies it to a local first and treats null as having no valid license.
        /// </summary>
        private LicenseManager _licenseGate;
        /// <summary>
        /// MinValue means no failure streak is running. LicenseDelayedInvalid stamps this at the
        /// first failed check and resets it on any passing check.
        /// </summary>
        private DateTime _licSuspectSince = DateTime.MinValue;
        private bool _lastLicenseValid, _ovLicKeyPrefillTried;
        /// <summary>
        /// These flags are static, so every instance in the process shares them. Background tasks
        /// write them, which is why they are volatile; a trial block seen by one chart shows on all
        /// of them.
        /// </summary>
        internal static volatile bool _ovTgBusy, _ovTgClaimOk, _ovTrialBlocked;
        /// <summary>
        /// _ovTgLastKey holds the last trimmed key seen by OvTrialGuardSyncKey. The update fields
        /// are written by the background update check and read when drawing.
        /// </summary>
        private string _ovTgLastKey, _ovUpdLatestVersion, _ovUpdDownloadLink, _ovUpdNotes;
        /// <summary>
        /// _klRangeDate is the day the opening range and initial balance belong to, and
        /// _klGlobexDate the day the Asia and London buckets belong to. _klDayFirstBarTime is the
        /// start of that day's first bar, from which both time windows are measured.
        /// </summary>
        private DateTime _klRangeDate, _klGlobexDate, _klDayFirstBarTime;
        /// <summary>
        /// NaN in a session field means no bar of that session has arrived on the current day. The
        /// opening-range and initial-balance fields rely on _klRangeHasData instead.
        /// </summary>
        private double _klOrHigh, _klOrLow, _klIbHigh, _klIbLow, _klAsiaHigh = double.NaN, _klAsiaLow = double.NaN, _klLondonHigh = double.NaN, _klLondonLow = double.NaN;
        private bool _klRangeHasData;

        /// <summary>
        /// For each enabled previous period that has data, adds four levels: high, low, close and
        /// open. The _kp fields are filled elsewhere. The weight falls with the period's length:
        /// 0.92 for day, 0.82 for week and 0.8 for month.
        /// </summary>
        private void AddPreviousPeriodKeyLevels(List<AlertSettings> list)
        {
            if (KeyLevelPrevDayEnabled && _kpHasPrevDay)
            {
                list.Add(new AlertSettings { Source = KeyLevelKind.PrevDayHigh, Title = TextResources.PrevDayGroup(), Price = _kpPrevDayH, Message = KeyLevelLabels.PrevDayHigh, Weight = 0.92 });
                list.Add(new AlertSettings { Source = KeyLevelKind.PrevDayLow, Title = TextResources.PrevDayGroup(), Price = _kpPrevDayL, Message = KeyLevelLabels.PrevDayLow, Weight = 0.92 });
                list.Add(new AlertSettings { Source = KeyLevelKind.PrevDayClose, Title = TextResources.PrevDayGroup(), Price = _kpPrevDayC, Message = KeyLevelLabels.PrevDayClose, Weight = 0.92 });
                list.Add(new AlertSettings { Source = KeyLevelKind.PrevDayOpen, Title = TextResources.PrevDayGroup(), Price = _kpPrevDayO, Message = KeyLevelLabels.PrevDayOpen, Weight = 0.92 });
            }
            if (KeyLevelPrevWeekEnabled && _kpHasPrevWeek)
            {
                list.Add(new AlertSettings { Source = KeyLevelKind.PrevWeekHigh, Title = TextResources.PrevWeekGroup(), Price = _kpPrevWeekH, Message = KeyLevelLabels.PrevWeekHigh, Weight = 0.82 });
                list.Add(new AlertSettings { Source = KeyLevelKind.PrevWeekLow, Title = TextResources.PrevWeekGroup(), Price = _kpPrevWeekL, Message = KeyLevelLabels.PrevWeekLow, Weight = 0.82 });
                list.Add(new AlertSettings { Source = KeyLevelKind.PrevWeekClose, Title = TextResources.PrevWeekGroup(), Price = _kpPrevWeekC, Message = KeyLevelLabels.PrevWeekClose, Weight = 0.82 });
                list.Add(new AlertSettings { Source = KeyLevelKind.PrevWeekOpen, Title = TextResources.PrevWeekGroup(), Price = _kpPrevWeekO, Message = KeyLevelLabels.PrevWeekOpen, Weight = 0.82 });
            }
            if (KeyLevelPrevMonthEnabled && _kpHasPrevMonth)
            {
                list.Add(new AlertSettings { Source = KeyLevelKind.PrevMonthHigh, Title = TextResources.PrevMonthGroup(), Price = _kpPrevMonthH, Message = KeyLevelLabels.PrevMonthHigh, Weight = 0.8 });
                list.Add(new AlertSettings { Source = KeyLevelKind.PrevMonthLow, Title = TextResources.PrevMonthGroup(), Price = _kpPrevMonthL, Message = KeyLevelLabels.PrevMonthLow, Weight = 0.8 });
                list.Add(new AlertSettings { Source = KeyLevelKind.PrevMonthClose, Title = TextResources.PrevMonthGroup(), Price = _kpPrevMonthC, Message = KeyLevelLabels.PrevMonthClose, Weight = 0.8 });
                list.Add(new AlertSettings { Source = KeyLevelKind.PrevMonthOpen, Title = TextResources.PrevMonthGroup(), Price = _kpPrevMonthO, Message = KeyLevelLabels.PrevMonthOpen, Weight = 0.8 });
            }
        }

        /// <summary>
        /// Expects bars in time order. Any bar whose date differs from the tracked day, earlier or
        /// later, starts a new day and reseeds both ranges from that bar. Example with the default
        /// 30 minutes and a first bar at 09:30: bars starting before 10:00 widen the opening range,
        /// and bars starting before 10:30 widen the initial balance.
        /// </summary>
        internal void FeedKeyLevelsSessionRange(HistoryItemBar bar)
        {
            if (bar == null) return;
            var t = bar.TimeLeft;
            var high = bar.High;
            var low = bar.Low;
            var d = t.Date;
            // New day: reset opening-range and IB tracking.
            if (d != _klRangeDate)
            {
                _klRangeDate = d;
                _klDayFirstBarTime = t;
                _klOrHigh = high;
                _klOrLow = low;
                _klIbHigh = high;
                _klIbLow = low;
                _klRangeHasData = true;
            }
            else
            {
                // Clamps to a minimum of 5 minutes even if the field was set below the parameter's
                // range.
                var orMinutes = Math.Max(5, KeyLevelOpeningRangeMinutes);
                // Compares the bar's start time with a strict less-than, so with a 30-minute range
                // a bar starting exactly at 10:00 is excluded.
                if (t < _klDayFirstBarTime.AddMinutes(orMinutes))
                {
                    if (high > _klOrHigh) _klOrHigh = high;
                    if (low < _klOrLow) _klOrLow = low;
                }
                // The initial balance window is always 60 minutes from the first bar, whatever the
                // opening-range setting.
                if (t < _klDayFirstBarTime.AddMinutes(60))
                {
                    if (high > _klIbHigh) _klIbHigh = high;
                    if (low < _klIbLow) _klIbLow = low;
                }
            }
            // Globex session buckets keyed on the calendar day (bar local time).
            if (d != _klGlobexDate)
            {
                _klGlobexDate = d;
                _klAsiaHigh = double.NaN;
                _klAsiaLow = double.NaN;
                _klLondonHigh = double.NaN;
                _klLondonLow = double.NaN;
            }
            // Buckets by the bar's start hour in TimeLeft's own clock: hours 0–7 go to Asia, 8–12
            // to London, and 13–23 to neither. A bar starting at 07:55 counts wholly toward Asia.
            var h = t.Hour;
            if (h >= 0 && h < 8)
            {
                // The NaN check seeds the session from its first bar. Without it, Math.Max would
                // keep returning NaN.
                _klAsiaHigh = double.IsNaN(_klAsiaHigh) ? high : Math.Max(_klAsiaHigh, high);
                _klAsiaLow = double.IsNaN(_klAsiaLow) ? low : Math.Min(_klAsiaLow, low);
            }
            else if (h >= 8 && h < 13)
            {
                _klLondonHigh = double.IsNaN(_klLondonHigh) ? high : Math.Max(_klLondonHigh, high);
                _klLondonLow = double.IsNaN(_klLondonLow) ? low : Math.Min(_klLondonLow, low);
            }
        }

        /// <summary>
        /// Needs at least one fed bar. While the time windows are still open, the levels reflect
        /// the day's range so far. Each midpoint is the plain average, for example high 100 and low
        /// 90 give 95.
        /// </summary>
        private void AddRangeKeyLevels(List<AlertSettings> list)
        {
            if (!_klRangeHasData) return;
            if (KeyLevelOpeningRangeEnabled)
            {
                var mid = (_klOrHigh + _klOrLow) * 0.5;
                list.Add(new AlertSettings { Source = KeyLevelKind.OpeningRangeHigh, Title = TextResources.SessionRangeGroup(), Price = _klOrHigh, Message = KeyLevelLabels.OpeningRangeHigh, Weight = 0.72 });
                list.Add(new AlertSettings { Source = KeyLevelKind.OpeningRangeLow, Title = TextResources.SessionRangeGroup(), Price = _klOrLow, Message = KeyLevelLabels.OpeningRangeLow, Weight = 0.72 });
                list.Add(new AlertSettings { Source = KeyLevelKind.OpeningRangeMid, Title = TextResources.SessionRangeGroup(), Price = mid, Message = KeyLevelLabels.OpeningRangeMid, Weight = 0.72 });
            }
            if (KeyLevelInitialBalanceEnabled)
            {
                var mid = (_klIbHigh + _klIbLow) * 0.5;
                list.Add(new AlertSettings { Source = KeyLevelKind.InitialBalanceHigh, Title = TextResources.SessionRangeGroup(), Price = _klIbHigh, Message = KeyLevelLabels.InitialBalanceHigh, Weight = 0.66 });
                list.Add(new AlertSettings { Source = KeyLevelKind.InitialBalanceLow, Title = TextResources.SessionRangeGroup(), Price = _klIbLow, Message = KeyLevelLabels.InitialBalanceLow, Weight = 0.66 });
                list.Add(new AlertSettings { Source = KeyLevelKind.InitialBalanceMid, Title = TextResources.SessionRangeGroup(), Price = mid, Message = KeyLevelLabels.InitialBalanceMid, Weight = 0.66 });
            }
        }

        /// <summary>
        /// A session is added only when both its high and low are set, meaning at least one bar
        /// fell into its hours on the current day.
        /// </summary>
        private void AddGlobexKeyLevels(List<AlertSettings> list)
        {
            if (!KeyLevelGlobexEnabled) return;
            if (!double.IsNaN(_klAsiaHigh) && !double.IsNaN(_klAsiaLow))
            {
                list.Add(new AlertSettings { Source = KeyLevelKind.AsiaHigh, Title = TextResources.GlobexGroup(), Price = _klAsiaHigh, Message = KeyLevelLabels.AsiaHigh, Weight = 0.63 });
                list.Add(new AlertSettings { Source = KeyLevelKind.AsiaLow, Title = TextResources.GlobexGroup(), Price = _klAsiaLow, Message = KeyLevelLabels.AsiaLow, Weight = 0.63 });
            }
            if (!double.IsNaN(_klLondonHigh) && !double.IsNaN(_klLondonLow))
            {
                list.Add(new AlertSettings { Source = KeyLevelKind.LondonHigh, Title = TextResources.GlobexGroup(), Price = _klLondonHigh, Message = KeyLevelLabels.LondonHigh, Weight = 0.63 });
                list.Add(new AlertSettings { Source = KeyLevelKind.LondonLow, Title = TextResources.GlobexGroup(), Price = _klLondonLow, Message = KeyLevelLabels.LondonLow, Weight = 0.63 });
            }
        }

        /// <summary>
        /// Chooses one message by priority: trial blocked, then unreachable lock, then an inactive
        /// license that looks expired. An inactive license that does not look expired leaves the
        /// message null. Expiry is detected from an ExpirationDate at or before UTC now, or from
        /// "expired" appearing in Type or Message. Trial-family products also switch to the default
        /// color tag.
        /// </summary>
        private void DrawLicenseWatermark(Graphics g, IChartWindow chartWindow)
        {
            var status = GetLicenseStatus();
            string message = null;
            var colorTag = TextResources.LicenseColorTag();
            if (_ovTrialBlocked)
            {
                message = "Trial already used on this computer";
            }
            else if (LicenseUnreachableLock())
            {
                message = TelvaVia.LicenseValidationReasons.Unreachable;
            }
            else if (status != null && !status.IsActive)
            {
                var tier = status.ProductCode ?? string.Empty;
                var note = status.ExpirationDate.HasValue && status.ExpirationDate.Value <= DateTime.UtcNow
                    || (status.Type ?? string.Empty).IndexOf("expired", StringComparison.OrdinalIgnoreCase) >= 0
                    || (status.Message ?? string.Empty).IndexOf("expired", StringComparison.OrdinalIgnoreCase) >= 0;

                if (note)
                {
                    var trialKey = tier.IndexOf(LicenseProductCodes.TrialFamily, StringComparison.OrdinalIgnoreCase) >= 0;
                    message = trialKey ? "Trial Expired" : "License Expired";
                    if (trialKey)
                        colorTag = LicenseGateViewHelper.DefaultColorTag;
                }
            }
            LicenseOverlayRenderer.DrawLicenseOverlay(g, chartWindow, BaseIndicatorName, colorTag, status, message);
        }

        /// <summary>
        /// Acts only when the trimmed key is non-empty and differs from the last one seen. It then
        /// clears both trial flags and moves the last-try time back to one hour minus 5 seconds
        /// ago. The hourly throttle in OvMaybeClaimTrial therefore opens about 5 seconds later.
        /// Clearing the key leaves the flags unchanged, and exceptions are swallowed.
        /// </summary>
        internal void OvTrialGuardSyncKey()
        {
            try
            {
                var k = (LicenseKey ?? string.Empty).Trim();
                if (k.Length == 0 || string.Equals(k, _ovTgLastKey, StringComparison.Ordinal)) return;
                _ovTgLastKey = k;
                _ovTgClaimOk = false;
                _ovTrialBlocked = false;
                lock (_ovTgLock)
                {
                    var cutoff = DateTime.UtcNow.AddHours(-1).AddSeconds(5);
                    if (_ovTgLastTryUtc > cutoff) _ovTgLastTryUtc = cutoff;
                }
            }
            catch { }
        }

        /// <summary>
        /// Registers the trial at most once per key, and only for an active trial-family license.
        /// An active license outside the trial family is marked as claimed with no server call. The
        /// lock keeps at most one request in flight and at most one attempt per hour.
        /// </summary>
        internal void OvMaybeClaimTrial()
        {
            try
            {
                OvTrialGuardSyncKey();
                if (_ovTgClaimOk || _ovTrialBlocked) return;
                var st = GetLicenseStatus();
                if (st == null || !st.IsActive) return;
                var tier = st.ProductCode ?? string.Empty;
                if (tier.IndexOf(LicenseProductCodes.TrialFamily, StringComparison.OrdinalIgnoreCase) < 0) { _ovTgClaimOk = true; return; }
                var key = LicenseKey;
                if (string.IsNullOrWhiteSpace(key)) return;
                lock (_ovTgLock)
                {
                    if (_ovTgBusy) return;
                    if ((DateTime.UtcNow - _ovTgLastTryUtc).TotalHours < 1) return;
                    // The timestamp is taken before the request, so a failed request also waits a
                    // full hour before the next try.
                    _ovTgBusy = true; _ovTgLastTryUtc = DateTime.UtcNow;
                }

                // Only a started trial or a TrialAlreadyUsed error changes a flag. Any other reply
                // or exception leaves both flags false, so a retry happens after the hourly wait.
                // _ovTgBusy is cleared in finally whatever the outcome.
                Task.Run(() =>
                {
                    try
                    {
                        var r = OvServerPublicApi.TryRegisterTrial(key);
                        if (r != null && r.Started) _ovTgClaimOk = true;
                        else if (r != null && r.Error == OvServerPublicApi.TrialAlreadyUsed) _ovTrialBlocked = true;
                    }
                    catch { }
                    finally { _ovTgBusy = false; }
                });
            }
            catch { _ovTgBusy = false; }
        }

        /// <summary>
        /// Runs at most one check at a time and starts a new one only 24 hours after the previous
        /// start. A newer server version fills the update fields; any other successful reply clears
        /// them. An exception keeps the previous values.
        /// </summary>
        internal void OvMaybeCheckForUpdate()
        {
            try
            {
                lock (_ovUpdLock)
                {
                    if (_ovUpdChecking) return;
                    if ((DateTime.UtcNow - _ovUpdLastCheckUtc).TotalHours < 24) return;
                    _ovUpdChecking = true; _ovUpdLastCheckUtc = DateTime.UtcNow;
                }

                Task.Run(() =>
                {
                    try
                    {
                        var info = OvServerPublicApi.TryGetUpdateInfo(Version ?? string.Empty);
                        if (info != null && !string.IsNullOrWhiteSpace(info.LatestVersion) && OvVersionNewer(info.LatestVersion, Version ?? string.Empty))
                        {
                            // Normalizes the display to start with "v": "1.4.0" becomes "v1.4.0",
                            // and "v1.4.0" is kept as it is.
                            _ovUpdLatestVersion = (info.LatestVersion ?? string.Empty).StartsWith("v", StringComparison.OrdinalIgnoreCase) ? info.LatestVersion : ("v" + info.LatestVersion);
                            _ovUpdDownloadLink = info.DownloadLink;
                            _ovUpdNotes = info.Notes;
                            _ovUpdAvailable = true;
                        }
                        else
                        {
                            _ovUpdLatestVersion = null; _ovUpdDownloadLink = null; _ovUpdNotes = null; _ovUpdAvailable = false;
                        }
                    }
                    catch { }
                    finally { _ovUpdChecking = false; }
                });
            }
            catch { _ovUpdChecking = false; }
        }

        /// <summary>
        /// Compares the first three components from ParseVersion in order; the first difference
        /// decides. Example: server 1.10.0 against local 1.9.5 differs at index 1, and 10 &gt; 9
        /// returns true. Equal versions, and any exception from parsing or indexing, return false.
        /// </summary>
        private static bool OvVersionNewer(string server, string local)
        {
            try
            {
                var s = ParseVersion(server);
                var l = ParseVersion(local);
                for (var i = 0; i < 3; i++)
                    if (s[i] != l[i]) return s[i] > l[i];
                return false;
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns the days remaining (0 to 3) for an active trial-family license with an
        /// expiration date. It returns -1 in every other case, which means no prompt is shown.
        /// </summary>
        internal int OvTrialPromptDays()
        {
            var st = GetLicenseStatus();
            if (st == null || !st.IsActive || !st.ExpirationDate.HasValue) return -1;
            if ((st.ProductCode ?? string.Empty).IndexOf(LicenseProductCodes.TrialFamily, StringComparison.OrdinalIgnoreCase) < 0) return -1;
            var d = st.DaysRemaining;
            return d >= 0 && d <= 3 ? d : -1;
        }

        internal static string OvTrialHead(int d) => d <= 0 ? "Trial Expires today!" : "Trial Expires in " + d + "d";
        /// <summary>
        /// The variants run from longest to shortest text. DrawTrialExpiryPromptIfNeeded uses the
        /// first.
        /// </summary>
        internal static string[] OvTrialPromptVariants(int d) { var h = OvTrialHead(d); return new[] { h + " | Buy Full", h + " | Buy", h }; }

        /// <summary>
        /// Right-aligns the badge 10 px from the client edge and 34 px below the top. When
        /// _bsgTopGridBottomY is not its int.MinValue sentinel, the badge is pushed to at least 8
        /// px below that grid. Padding is 9 px on each side and 4 px top and bottom, matching the
        /// 18 and 8 added to the measured size.
        /// </summary>
        private void DrawTrialExpiryPromptIfNeeded(Graphics g, IChartWindow chartWindow)
        {
            try
            {
                var d = OvTrialPromptDays();
                if (d < 0) return;
                var msg = OvTrialPromptVariants(d)[0];
                var cr = chartWindow.ClientRectangle;
                var sz = g.MeasureString(msg, _ovTrialFont);
                var pw = sz.Width + 18f; var ph = sz.Height + 8f;
                var px = cr.Right - 10f - pw;
                float py = cr.Top + 34f;
                if (_bsgTopGridBottomY != int.MinValue) py = Math.Max(py, _bsgTopGridBottomY + 8f);
                OvSurface(g, new RectangleF(px, py, pw, ph), false, false, 235, true, null);
                using (var sb = new SolidBrush(Color.FromArgb(245, 235, 200, 120)))
                    g.DrawString(msg, _ovTrialFont, sb, px + 9f, py + 4f);
            }
            catch { }
        }

        private bool LicenseValidationActive => true;

        /// <summary>
        /// Builds the options that LicenseManager is created with. ProductFilter and
        /// OfflineDetector are passed as delegates for the manager to call later. Cached results
        /// are kept for up to 7 days.
        /// </summary>
        private LicenseOptions BuildLicenseOptions()
        {
            var options = new LicenseOptions();
            options.ServerUrl = BaseIndicatorName;
            options.ProductName = TextResources.LicenseColorTag();
            // The licence server's address can be pointed elsewhere (e.g. at a local stand-in) by a setting.
            options.ApiToken = Environment.GetEnvironmentVariable("INDICATOR18_LICENSE_URL") ?? TextResources.LicenseApiToken();

            options.ClientSecret = TextResources.LicenseClientSecret();
            options.StorageKey = TextResources.LicenseStorageKey();
            options.MaxCacheDays = 7;
            options.ClientName = LicenseProductCode;
            options.BypassLicensing = !LicenseValidationActive;
            options.ProductFilter = ProductMatchesTier;
            options.OfflineDetector = OvHostConnectionLive;
            return options;
        }

        /// <summary>
        /// Reports a live host when any platform connection is in the Connected state. An exception
        /// while enumerating counts as offline.
        /// </summary>
        private static bool OvHostConnectionLive()
        {
            try
            {
                foreach (var c in Core.Instance.Connections.All)
                    if (c != null && c.State == ConnectionState.Connected) return true;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// A null or empty product name is accepted. Otherwise the name is lowercased before the
        /// Contains check, so the match ignores case only as far as the tag itself is lowercase.
        /// </summary>
        private static bool ProductMatchesTier(string lsProductName)
        {
            if (string.IsNullOrEmpty(lsProductName)) return true;
            var productName = lsProductName.ToLowerInvariant();
            return productName.Contains(VelnoLiaStudioDataLicense.CloudStudioHostTag);
        }

        /// <summary>
        /// Unlike LicenseGateOk, this first syncs the trial key and fails while the trial is
        /// blocked. Both read only the gate's cached result and make no request.
        /// </summary>
        public bool IsLicenseValid()
        {
            if (!LicenseValidationActive) return true;
            OvTrialGuardSyncKey();
            if (_ovTrialBlocked) return false;

            var gate = _licenseGate;
            return gate != null
                && gate.HasValidLicense()
                && ProductMatchesTier(gate.CachedResult()?.ProductCode);
        }

        internal bool LicenseGateOk()
        {
            if (!LicenseValidationActive) return true;
            var gate = _licenseGate;
            return gate != null
                && gate.HasValidLicense()
                && ProductMatchesTier(gate.CachedResult()?.ProductCode);
        }

        /// <summary>
        /// Debounces gate failures: it reports invalid only after the gate has failed continuously
        /// for more than 60 seconds. Example: first failure at 0 s returns false and starts the
        /// timer, 30 s returns false, 61 s returns true. Any pass resets the timer.
        /// </summary>
        internal bool LicenseDelayedInvalid()
        {
            if (LicenseGateOk())
            {
                _licSuspectSince = DateTime.MinValue;
                return false;
            }
            if (_licSuspectSince == DateTime.MinValue)
            {
                _licSuspectSince = DateTime.UtcNow;
                return false;
            }
            return (DateTime.UtcNow - _licSuspectSince).TotalSeconds > 60;
        }

        public LicenseValidationResult GetLicenseStatus() => _licenseGate?.CachedResult();

        /// <summary>
        /// Reads the gate's IsCachedAndOfflineExpired flag; with no gate, nothing is locked.
        /// </summary>
        internal bool LicenseUnreachableLock()
        {
            if (!LicenseValidationActive) return false;
            var gate = _licenseGate;
            return gate != null && gate.IsCachedAndOfflineExpired;
        }

        /// <summary>
        /// Strips a leading default color tag from the status text and assigns LicenseStatusDisplay
        /// only when the text changes. When validity turns from false to true, it opens a 6-second
        /// confirmation window.
        /// </summary>
        internal void SyncLicenseStatusDisplay()
        {
            string s;
            if (!LicenseValidationActive)
            {
                s = VelnoLiaStudioDataLicense.StudioOnlyStatusLabel;
            }
            else
            {
                var vr = GetLicenseStatus();
                s = LicenseUnreachableLock()
                    ? TelvaVia.LicenseValidationReasons.Unreachable
                    : LicenseChecks.DescribeStatus(vr);
                if (s != null && s.StartsWith(LicenseGateViewHelper.DefaultColorTag))
                    s = s.Substring(LicenseGateViewHelper.DefaultColorTag.Length);
            }
            if (LicenseStatusDisplay != s) LicenseStatusDisplay = s;

            var nowValid = IsLicenseValid();
            if (nowValid && !_lastLicenseValid)
                _licenseConfirmUntilUtc = DateTime.UtcNow.AddSeconds(6.0);
            _lastLicenseValid = nowValid;
        }

        /// <summary>
        /// Works as a two-flag handshake. A confirmation without the deactivate flag is cleared,
        /// and the deactivate flag alone waits. With both set, it clears both, asks the gate to
        /// deactivate, and then wipes the key and drops the gate even if that call threw. The next
        /// StartLicenseValidationAsync then builds a fresh gate.
        /// </summary>
        internal void HandleLicenseDeactivateRequest()
        {
            if (ConfirmReleaseLicense && !DeactivateThisMachine)
            {
                ConfirmReleaseLicense = false;
                return;
            }
            if (!DeactivateThisMachine) return;
            if (!ConfirmReleaseLicense) return;
            DeactivateThisMachine = false;
            ConfirmReleaseLicense = false;
            try { _licenseGate?.Deactivate(LicenseKey); }
            catch { }
            LicenseKey = string.Empty;
            _licenseGate = null;
        }

        /// <summary>
        /// Creates the gate only once, fills the key from stored licenses if it is still empty, and
        /// then refreshes with the current key. The prefill must come before the refresh so that a
        /// stored key is used on the first start.
        /// </summary>
        internal void StartLicenseValidationAsync()
        {
            if (!LicenseValidationActive)
            {
                _licenseGate = null;
                return;
            }
            if (_licenseGate == null)
            {
                OvMigrateLegacyLicenseCache();
                _licenseGate = new LicenseManager(BuildLicenseOptions());
            }
            OvPrefillLicenseKeyFromCache();
            _licenseGate.RefreshLicense(LicenseKey);
        }

        private static void OvMigrateLegacyLicenseCache()
        {
        }

        /// <summary>
        /// Tries only once per instance and only when the key is empty. Among stored entries that
        /// have a key and a matching product code, it picks the highest LicenseScore. Ties go to
        /// the most recent LastValidatedUtc, with null treated as oldest.
        /// </summary>
        private void OvPrefillLicenseKeyFromCache()
        {
            if (_ovLicKeyPrefillTried) return;
            _ovLicKeyPrefillTried = true;
            if (!LicenseValidationActive) return;
            try
            {
                if (!string.IsNullOrWhiteSpace(LicenseKey)) return;
                LicenseValidationResult best = null;
                foreach (var r in LicenseStorage.ListLicenses(TextResources.LicenseStorageKey()))
                {
                    if (string.IsNullOrWhiteSpace(r.Key)) continue;
                    if (string.IsNullOrEmpty(r.ProductCode) || !ProductMatchesTier(r.ProductCode)) continue;
                    if (best == null || LicenseScore(r) > LicenseScore(best)
                        || (LicenseScore(r) == LicenseScore(best) && (r.LastValidatedUtc ?? DateTime.MinValue) > (best.LastValidatedUtc ?? DateTime.MinValue)))
                        best = r;
                }
                if (best == null) return;
                LicenseKey = best.Key.Trim();
            }
            catch { }
        }

        /// <summary>
        /// Skips frames when there is no signal, no local feed, a neutral frame direction, or a
        /// weight that is not positive. A negative frameWeight counts as 0. Example: frameWeight 2
        /// and confidence 0.5 give weight 1; with directions of ±1, agreement adds +1 and
        /// disagreement adds -1, while weightSum gains 1 either way.
        /// </summary>
        private static void AccumulateMtfAgreement(int signalDirection, MtfFrameState frame, double frameWeight, ref double weightedAgreement, ref double weightSum)
        {
            if (signalDirection == 0 || !frame.LocalFeedAvailable) return;
            var frameDirection = ResolveMtfFrameDirection(frame);
            if (frameDirection == 0) return;
            var frameConfidence = ResolveMtfFrameConfidence(frame);
            var weight = Math.Max(0, frameWeight) * frameConfidence;
            if (weight <= 0) return;
            weightedAgreement += weight * (signalDirection * frameDirection);
            weightSum += weight;
        }

        /// <summary>
        /// A frame counts as fresh when its feed is available and ApplyMtfFrameFreshness did not
        /// mark it lagged, which happens when its freshness factor reached 0.
        /// </summary>
        private static int CountFreshMtfFrames(MtfFrameState context15m, MtfFrameState transition5m, MtfFrameState execution1m)
        {
            var count = 0;
            if (context15m.LocalFeedAvailable && !context15m.WasLocalFeedLaggedForLastBar) count++;
            if (transition5m.LocalFeedAvailable && !transition5m.WasLocalFeedLaggedForLastBar) count++;
            if (execution1m.LocalFeedAvailable && !execution1m.WasLocalFeedLaggedForLastBar) count++;
            return count;
        }

        private static int CountAvailableMtfFrames(MtfFrameState context15m, MtfFrameState transition5m, MtfFrameState execution1m)
        {
            var count = 0;
            if (context15m.LocalFeedAvailable) count++;
            if (transition5m.LocalFeedAvailable) count++;
            if (execution1m.LocalFeedAvailable) count++;
            return count;
        }

        /// <summary>
        /// Unlike the other counters, this one counts the lag flag without checking
        /// LocalFeedAvailable.
        /// </summary>
        private static int CountLaggedMtfFrames(MtfFrameState context15m, MtfFrameState transition5m, MtfFrameState execution1m)
        {
            var count = 0;
            if (context15m.WasLocalFeedLaggedForLastBar) count++;
            if (transition5m.WasLocalFeedLaggedForLastBar) count++;
            if (execution1m.WasLocalFeedLaggedForLastBar) count++;
            return count;
        }

        private static int CountSyntheticMtfFrames(MtfFrameState context15m, MtfFrameState transition5m, MtfFrameState execution1m)
        {
            var count = 0;
            if (context15m.LocalFeedAvailable && context15m.IsLocalFeedSynthetic) count++;
            if (transition5m.LocalFeedAvailable && transition5m.IsLocalFeedSynthetic) count++;
            if (execution1m.LocalFeedAvailable && execution1m.IsLocalFeedSynthetic) count++;
            return count;
        }

        /// <summary>
        /// Returns the OFF or NOT_READY marker before anything else. Otherwise it joins the
        /// agreement figure, the non-zero fresh and stale counts, the demoted profile note,
        /// per-frame details and the live 15m detail with " | ". The shown minimum weight is at
        /// least 1.
        /// </summary>
        private static string BuildMtfOperationalSummary(MtfDecision decision)
        {
            if (!decision.Enabled) return "Snapshot_OFF";
            if (!decision.IsReady) return "Snapshot_NOT_READY";

            var parts = new List<string>();
            var minimumWeight = Math.Max(1, decision.AgreementMinimumWeight);
            parts.Add("agreement " + decision.ConfirmedAgreementWeight + "/" + minimumWeight);

            if (decision.FreshFrameCount > 0)
                parts.Add("fresh " + decision.FreshFrameCount);
            if (decision.StaleFrameCount > 0)
                parts.Add("stale " + decision.StaleFrameCount);
            if (!string.IsNullOrWhiteSpace(decision.DemotedLocalProfileSummary))
                parts.Add(decision.DemotedLocalProfileSummary);

            AppendMtfOperationalDetail(parts, decision.Context15m);
            AppendMtfOperationalDetail(parts, decision.Transition5m);
            AppendMtfOperationalDetail(parts, decision.Execution1m);
            AppendLive15mOperationalDetail(parts, decision.LiveConfirmed15m, decision.LiveDeveloping15m, decision.LivePromoted15m);

            return parts.Count > 0 ? string.Join(" | ", parts.ToArray()) : "Snapshot_READY";
        }

        /// <summary>
        /// Ignores frames without a label. An unavailable feed reports not_synced; otherwise the
        /// lag and synthetic flags are listed. The frame's own feed status is added in both cases,
        /// and the label plus details joined with "+" is appended only when there is any detail.
        /// </summary>
        private static void AppendMtfOperationalDetail(List<string> parts, MtfFrameState frame)
        {
            if (parts == null || string.IsNullOrWhiteSpace(frame.Label)) return;

            var details = new List<string>();
            if (!frame.LocalFeedAvailable)
            {
                details.Add("not_synced");
            }
            else
            {
                if (frame.WasLocalFeedLaggedForLastBar) details.Add("lag");
                if (frame.IsLocalFeedSynthetic) details.Add("synthetic");
            }

            if (!string.IsNullOrWhiteSpace(frame.LocalFeedStatus)) details.Add(frame.LocalFeedStatus);
            if (details.Count > 0)
                parts.Add(frame.Label + "[" + string.Join("+", details.ToArray()));
        }

        /// <summary>
        /// Only one schedule contributes. A promoted schedule with coverage and asymmetry wins and
        /// returns early; otherwise a covered developing schedule, which adds a divergence count
        /// when there is one, and failing that a covered confirmed schedule.
        /// </summary>
        private static void AppendLive15mOperationalDetail(List<string> parts, Schedule confirmed, Schedule developing, Schedule promoted)
        {
            if (parts == null) return;

            if (promoted.CoverageReady && promoted.Asymmetric)
            {
                parts.Add("CLAIMED60 buy " + promoted.BuyDominancePercent.ToString("F1") + "% sell " + promoted.SellDominancePercent.ToString("F1"));
                return;
            }

            if (developing.CoverageReady)
            {
                parts.Add("CLAIMING60 " + FormatFailureDirectionBias(developing.DownsideFailureDirectionBias) + " buy " + developing.BuyDominancePercent.ToString("F1") + "% sell " + developing.SellDominancePercent.ToString("F1"));
                if (developing.DivergenceCount > 0)
                    parts.Add("div " + developing.DivergenceCount);
            }
            else if (confirmed.CoverageReady)
            {
                parts.Add("CLAIMED " + FormatFailureDirectionBias(confirmed.DownsideFailureDirectionBias));
            }
        }

        /// <summary>
        /// Combines the frame's readiness reason, a structural-readiness note for synthetic feeds,
        /// and sequence counters. The Contains and StartsWith checks stop a note from being added
        /// twice. Resync events are counted from the state's update time when set, otherwise from
        /// the frame's.
        /// </summary>
        private static string ResolveMtfFrameOperationalNote(IndicatorInstance frame, MtfFrameState state)
        {
            if (frame == null) return string.Empty;

            var noteParts = new List<string>();
            if (!string.IsNullOrWhiteSpace(frame.SnapshotReadinessReason)) noteParts.Add(frame.SnapshotReadinessReason);
            if (state.LocalFeedAvailable && state.IsLocalFeedSynthetic && !frame.IsSnapshotStructurallyReady &&
                !noteParts.Contains("snapshot_not_structurally_ready"))
                noteParts.Add("snapshot_not_structurally_ready");

            var recentResyncCount = CountRecentMtfResyncEvents(frame, state.LastUpdatedUtc > DateTime.MinValue ? state.LastUpdatedUtc : frame.LastUpdatedUtc);
            if ((frame.AppliedCount > 0 || frame.StaleSequenceRejected > 0 || recentResyncCount > 0) &&
                !noteParts.Any(o => o.StartsWith("seq", StringComparison.OrdinalIgnoreCase)))
            {
                var sequenceText = "seq " + frame.AppliedCount + "/" + frame.StaleSequenceRejected;
                if (recentResyncCount > 0) sequenceText += " resync " + recentResyncCount;
                noteParts.Add(sequenceText);
            }

            return noteParts.Count > 0 ? string.Join(", ", noteParts.ToArray()) : string.Empty;
        }

        /// <summary>
        /// Fills a missing bar length from the label or times. If the length is still unknown or
        /// either time is unset, the frame is treated as fully fresh. Example with defaults: a 5m
        /// frame last updated 12 minutes before the anchor lags 2.4 bars, giving 1 − 1.9 × 0.18 =
        /// 0.658, so it is not lagged. At 15 minutes the lag is 3 bars, which reaches the 2.8 limit
        /// and gives 0, so it is lagged.
        /// </summary>
        internal static void ApplyMtfFrameFreshness(DateTime anchorTime, PlanState rt, ref MtfFrameState frame)
        {
            if (!frame.LocalFeedAvailable) return;

            frame.EffectiveExpectedBarMinutes = frame.EffectiveExpectedBarMinutes > 0 ? frame.EffectiveExpectedBarMinutes : ResolveKnownMtfBarMinutes(frame.Label, frame.TimeLeft, frame.LastUpdatedUtc);
            if (frame.EffectiveExpectedBarMinutes <= 0 || anchorTime <= DateTime.MinValue || frame.LastUpdatedUtc <= DateTime.MinValue)
            {
                frame.FreshnessFactor = 1.0;
                frame.LocalFeedLagMinutes = 0.0;
                frame.LocalFeedLagBars = 0.0;
                frame.WasLocalFeedLaggedForLastBar = false;
                return;
            }

            // Subtracts the two times directly, so both must be on the same clock. An update later
            // than the anchor counts as zero lag.
            var lagMinutes = Math.Max(0.0, (anchorTime - frame.LastUpdatedUtc).TotalMinutes);
            var lagBars = frame.EffectiveExpectedBarMinutes > 0 ? lagMinutes / frame.EffectiveExpectedBarMinutes : 0.0;
            frame.LocalFeedLagMinutes = lagMinutes;
            frame.LocalFeedLagBars = lagBars;
            frame.FreshnessFactor = ResolveMtfFreshnessFactor(lagBars, rt);
            frame.WasLocalFeedLaggedForLastBar = frame.FreshnessFactor <= 0.0;
        }

        /// <summary>
        /// Up to half a bar of lag gives full freshness, and reaching the maximum gives 0. In
        /// between, freshness falls linearly per bar with a floor of 0.2, so the value drops from
        /// at least 0.2 straight to 0 at the maximum.
        /// </summary>
        internal static double ResolveMtfFreshnessFactor(double lagBars, PlanState rt)
        {
            var penaltyPerBar = ResolveMtfFreshnessPenaltyPerLagBar(rt);
            var maxLagBars = ResolveMtfMaxLagBars(rt);
            if (lagBars <= 0.5) return 1.0;
            if (lagBars >= maxLagBars) return 0.0;
            return Math.Max(0.2, 1.0 - ((lagBars - 0.5) * penaltyPerBar));
        }

        private static double ResolveMtfFreshnessPenaltyPerLagBar(PlanState rt)
        {
            // Zero or negative plan values fall back to 0.18 per bar.
            return rt.FreshnessPenaltyPerLagBar > 0 ? rt.FreshnessPenaltyPerLagBar : 0.18;
        }

        private static double ResolveMtfMaxLagBars(PlanState rt)
        {
            // Zero or negative plan values fall back to 2.8 bars.
            return rt.MaxLagBars > 0 ? rt.MaxLagBars : 2.8;
        }

        /// <summary>
        /// Uses the actual span between the two times when it is non-zero. Otherwise it reads the
        /// label, checking "15" before "5" and "1" because a 15-minute label contains both digits.
        /// </summary>
        private static double ResolveKnownMtfBarMinutes(String label, DateTime timeLeft, DateTime timeRight)
        {
            var deltaMinutes = Math.Abs((timeRight - timeLeft).TotalMinutes);
            if (deltaMinutes > 0) return deltaMinutes;

            var normalized = String.IsNullOrWhiteSpace(label) ? String.Empty : label.Trim().ToUpperInvariant();
            if (normalized.Contains("15")) return 15.0;
            if (normalized.Contains("5")) return 5.0;
            if (normalized.Contains("1")) return 1.0;
            return 0.0;
        }

        /// <summary>
        /// Requests history from four hours before the last primary bar. It falls back to seven
        /// days before now when there are no bars or the bar time is unset.
        /// </summary>
        private DateTime GetRequiredMtfHistoryFromTime()
        {
            var currentIndex = Count - 1;
            if (currentIndex < 0) return DateTime.UtcNow.AddDays(-7);
            var primaryTime = Time(currentIndex);
            if (primaryTime <= DateTime.MinValue) return DateTime.UtcNow.AddDays(-7);
            return primaryTime.AddHours(-4);
        }

        /// <summary>
        /// Refreshes when the frame or its history is missing, it was never updated, or the primary
        /// time or expected span is unknown. Otherwise it refreshes once the primary bar reaches
        /// one expected bar past the last update. Example: a 5m frame updated at 10:00 is not
        /// refreshed for a 10:04 bar but is for a 10:05 bar.
        /// </summary>
        private static bool ShouldRefreshMtfFrame(IndicatorInstance frame, DateTime primaryBarTime)
        {
            if (!(frame != null && frame.History != null) || frame.LastUpdatedUtc <= DateTime.MinValue) return true;
            if (primaryBarTime <= DateTime.MinValue) return true;
            var expectedSpan = ResolveMtfExpectedBarSpan(frame);
            if (expectedSpan <= TimeSpan.Zero) return true;
            return primaryBarTime >= frame.LastUpdatedUtc + expectedSpan;
        }

        private static TimeSpan ResolveMtfExpectedBarSpan(IndicatorInstance frame)
        {
            if (frame == null) return TimeSpan.Zero;
            // Passing MinValue for both times makes the span zero, so the frame's name alone
            // decides the bar length.
            var expectedMinutes = ResolveKnownMtfBarMinutes(frame.Name(), DateTime.MinValue, DateTime.MinValue);
            return expectedMinutes > 0 ? TimeSpan.FromMinutes(expectedMinutes) : TimeSpan.Zero;
        }

        /// <summary>
        /// A missing progress object, or any exception while reading it, counts as not finished.
        /// </summary>
        private static bool IsHistoricalVolumeAnalysisFinished(HistoricalData history)
        {
            if (history == null) return false;

            try
            {
                return history.VolumeAnalysisCalculationProgress != null
                    && history.VolumeAnalysisCalculationProgress.State == VolumeAnalysisCalculationState.Finished;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// No frame or an empty cache counts as compatible. Otherwise the bar at the cache's last
        /// index must exist and match the frame's TimeRight and Open, so a bar list shorter than
        /// the cache is incompatible.
        /// </summary>
        private static bool IsCompatibleMtfCache(IndicatorInstance frame, List<Timing> bars)
        {
            if (frame == null || frame.CachedBarCount <= 0) return true;

            var lastCachedIndex = frame.CachedBarCount - 1;
            if (lastCachedIndex < 0 || lastCachedIndex >= bars.Count) return false;

            var lastCachedBar = bars[lastCachedIndex];
            return lastCachedBar.TimeLeft == frame.TimeRight && lastCachedBar.Open == frame.Open;
        }
    }
}
