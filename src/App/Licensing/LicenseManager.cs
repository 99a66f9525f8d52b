/*
 * Keeps an in-memory license decision that callers read at once, while server validation runs in
 * the background. RefreshLicense fills the cache from LicenseStorage and starts
 * RefreshFromServerAsync. That method validates or activates the key with LicenseClient, applies
 * the product filter, caches and stores active results, and tracks how long the client has been
 * offline without an answer. HasValidLicense and IsCachedAndOfflineExpired read this shared state
 * under refreshLock, and HasValidLicense starts a new refresh once the offline state has lasted
 * past the revalidation interval. Deactivate clears the stored and cached license and hands its
 * server call to the next refresh through startupRefreshTask.
 */
using System;

using System.Collections.Concurrent;



using System.Linq;

using System.Net.Http;

using System.Security.Cryptography;


using System.Text.Json;

using System.Threading;

using System.Threading.Tasks;



namespace App.Licensing

{
    public sealed class LicenseManager

    {

        /// <summary>
        /// Shared by every instance and keyed by StorageKey regardless of case, so refreshes
        /// against the same storage key run one at a time within the process; entries are created
        /// on first use and never removed.
        /// </summary>
        private static readonly ConcurrentDictionary<string, SemaphoreSlim> FileLocks = new(StringComparer.OrdinalIgnoreCase);
        private readonly LicenseOptions options;

        /// <summary>
        /// Last decision from storage or server, read and replaced only under refreshLock; null
        /// means no license is known.
        /// </summary>
        private TelvaVia.LicenseValidationResult cachedResult;

        /// <summary>
        /// Set by RefreshLicense only when it was false, and cleared in RefreshFromServerAsync's
        /// outer finally, so at most one refresh runs per instance.
        /// </summary>
        private bool refreshRunning;

        /// <summary>
        /// Pending server call started by Deactivate; the next server refresh awaits it before
        /// validating.
        /// </summary>
        private Task startupRefreshTask;

        /// <summary>
        /// Time of the last server answer or empty-key reset; RefreshLicense skips a repeat request
        /// for the same key within 60 seconds of it.
        /// </summary>
        private DateTime lastRefreshUtc = DateTime.MinValue;

        private readonly object refreshLock = new();

        /// <summary>
        /// Key of the most recent refresh request, reused by HasValidLicense when it starts a
        /// refresh on its own.
        /// </summary>
        private string lastRequestedLicenseKey = Resources.TextResources.DefaultSymbolName();


        /// <summary>
        /// Moment the client was first seen offline with no server result; MinValue means that
        /// state is not active.
        /// </summary>
        private DateTime invalidSinceUtc = DateTime.MinValue;


        /// <summary>
        /// Start time of the last refresh that RefreshLicense let through, used to space out the
        /// refreshes that HasValidLicense starts.
        /// </summary>
        private DateTime lastRefreshAttemptUtc = DateTime.MinValue;
        public LicenseManager(LicenseOptions options)

        {

            this.options = options ?? throw new ArgumentNullException(nameof(options));

        }



        /// <summary>
        /// Returns the current cached result, possibly null, reading it under refreshLock like
        /// every writer.
        /// </summary>
        public TelvaVia.LicenseValidationResult CachedResult()

        {

            lock (refreshLock)

            {

                return cachedResult;

            }

        }

        /// <summary>
        /// Returns the cached license decision without waiting on the server.
        /// Starts a background refresh when the license is invalid and the revalidation interval has elapsed.
        /// </summary>
        public bool HasValidLicense()

        {

            if (options.BypassLicensing)

                return true;



            bool result;

            bool shouldRefresh = false;

            string keyToRefresh = null;



            lock (refreshLock)

            {

                // Valid only if a cached result exists, passes the MaxCacheDays usability check,
                // and the offline grace period has not run out.
                result = cachedResult != null
                    && LicenseChecks.IsUsable(cachedResult, options.MaxCacheDays)
                    && !IsWithinFailAfterInvalidWindow();



                // A refresh restarts only while the offline state is active and no refresh is
                // running; an interval of zero or less turns this off. Example: with the default
                // 300 seconds and the last attempt 310 seconds ago, a refresh starts with the last
                // requested key.
                if (invalidSinceUtc != DateTime.MinValue
                    && !refreshRunning
                    && options.RevalidateIntervalSeconds > 0
                    && (DateTime.UtcNow - lastRefreshAttemptUtc).TotalSeconds >= options.RevalidateIntervalSeconds)
                {
                    shouldRefresh = true;
                    keyToRefresh = lastRequestedLicenseKey;
                }

            }



            // Called outside the lock, so RefreshLicense's storage read and task start happen
            // without refreshLock held; the returned value reflects the cache before that refresh.
            if (shouldRefresh)

                RefreshLicense(keyToRefresh);



            return result;

        }

        /// <summary>
        /// True when a usable cached license is refused only because the offline grace period has
        /// passed, so callers can tell that case apart from having no license.
        /// </summary>
        public bool IsCachedAndOfflineExpired

        {

            get

            {

                if (options.BypassLicensing)

                    return false;



                lock (refreshLock)

                {

                    return cachedResult != null
                        && LicenseChecks.IsUsable(cachedResult, options.MaxCacheDays)
                        && IsWithinFailAfterInvalidWindow();

                }

            }

        }

        /// <summary>
        /// True once the offline state has lasted longer than OfflineGraceMinutes; a negative
        /// setting never expires it. Example: grace 120 and offline since 130 minutes ago gives
        /// true, so HasValidLicense returns false.
        /// </summary>
        private bool IsWithinFailAfterInvalidWindow()
        {
            if (invalidSinceUtc == DateTime.MinValue)
                return false;

            int minutesAllowed = options.OfflineGraceMinutes;
            if (minutesAllowed < 0)
                return false;

            return (DateTime.UtcNow - invalidSinceUtc).TotalMinutes > minutesAllowed;
        }

        /// <summary>
        /// Accepts exactly eight hexadecimal characters of either case: 1A2b3C4d passes, while
        /// 1A2B3C4G and seven-character strings fail. Decides whether a server-reported instance
        /// name is compared with this machine's fingerprint.
        /// </summary>
        private static bool LooksLikeFullLicense(string key)
        {
            if (string.IsNullOrEmpty(key) || key.Length != 8)
                return false;
            foreach (var c in key)
            {
                if (!Uri.IsHexDigit(c))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Releases the stored activation on the server in the background and clears the stored and cached license.
        /// </summary>
        public void Deactivate(string productCode)

        {

            string localProductCode = null;
            try
            {
                // Only the stored InstanceId is needed; any storage failure leaves it null, which
                // skips the server call.
                localProductCode = LicenseStorage.LoadLicense(options.StorageKey, productCode)?.InstanceId;
            }
            catch { }

            if (!string.IsNullOrEmpty(localProductCode))
            {
                // The key is trimmed the same way refreshes normalise it before being captured by
                // the background task.
                string productCodeCopy = (productCode ?? Resources.TextResources.DefaultSymbolName()).Trim();
                string localProductCodeCopy = localProductCode;
                // The server call runs in the background and is kept in startupRefreshTask, so the
                // next RefreshFromServerAsync waits for it to finish before validating; its
                // failures are ignored.
                startupRefreshTask = Task.Run(async () =>
                {
                    try
                    {
                        using var client = new LicenseClient(options.ApiToken, options.ClientSecret);
                        await client.IsKeyValid(productCodeCopy, localProductCodeCopy);
                    }
                    catch { }
                });
            }

            try
            {
                // Local removal goes ahead even if the server call is still running or fails.
                LicenseStorage.RemoveLicense(options.StorageKey, productCode);
            }
            catch { }

            lock (refreshLock)
            {
                cachedResult = null;
                // Resetting lastRefreshUtc lets the next RefreshLicense for the same key through
                // without the 60-second skip.
                lastRefreshUtc = DateTime.MinValue;
            }
        }
        /// <summary>
        /// With a ProductFilter, first asks the server which product the key belongs to, without an
        /// instance id. If the filter rejects that product, a local not-licensed result is returned
        /// instead of activating, and a null answer returns null. Otherwise, or without a filter,
        /// activates the key with the machine fingerprint passed as both arguments.
        /// </summary>
        private async Task<TelvaVia.LicenseValidationResult> ResolveProductLicenseForRuntimeAsync(
            LicenseClient client,
            string keyOrProduct,
            string machineId)
        {
            if (options.ProductFilter != null)
            {
                var ownerResult = await client.Validate(keyOrProduct, null, machineId);

                if (ownerResult == null)
                    return null;

                if (ShouldFallbackToServerProductActivate(ownerResult.ProductCode))
                {
                    return CreateLocalFallback(keyOrProduct, ownerResult.ProductCode, machineId);
                }
            }

            return await client.Activate(keyOrProduct, machineId, machineId);
        }
        /// <summary>
        /// Loads the stored license into the cache and refreshes it from the server in the background.
        /// </summary>

        public void RefreshLicense(string productCode)

        {

            // In bypass mode no server work happens and the cache is cleared; HasValidLicense
            // returns true before reading it.
            if (options.BypassLicensing)

            {

                lock (refreshLock)

                {

                    cachedResult = null;

                }

                return;

            }



            // Null becomes the default symbol and whitespace is trimmed, so repeat requests
            // compare equal.
            var requestedLicenseKey = (productCode ?? Resources.TextResources.DefaultSymbolName()).Trim();



            lock (refreshLock)

            {

                // A call made while a refresh is running is dropped, not queued.
                if (refreshRunning)

                    return;



                // Skips the request when the same key got an answer under 60 seconds ago and a
                // result is cached; a different key always goes through.
                bool recentlyRefreshed = string.Equals(requestedLicenseKey, lastRequestedLicenseKey, StringComparison.Ordinal)
                    && (DateTime.UtcNow - lastRefreshUtc).TotalSeconds < 60d
                    && cachedResult != null;

                if (recentlyRefreshed)

                    return;



                lastRequestedLicenseKey = requestedLicenseKey;

                refreshRunning = true;

                // Recorded before any I/O; HasValidLicense uses it to space its own refreshes.
                lastRefreshAttemptUtc = DateTime.UtcNow;

            }



            try

            {

                var stored = LicenseStorage.LoadLicense(options.StorageKey, requestedLicenseKey);

                // A usable stored license is cached right away, so HasValidLicense can answer
                // before the server replies; read errors are ignored and leave the cache as it
                // was.
                if (stored != null && LicenseChecks.IsUsable(stored, options.MaxCacheDays))

                {

                    lock (refreshLock)

                    {

                        cachedResult = stored;

                        cachedResult.Source = stored.Source ?? Resources.TextResources.CacheSourceName();

                    }

                }

            }

            catch

            {

            }



            // Passes the untrimmed argument, which RefreshFromServerAsync normalises again; not
            // awaited, so RefreshLicense returns at once.
            Task.Run(() => RefreshFromServerAsync(productCode));

        }



        /// <summary>
        /// Runs one server refresh, swallows any exception, and clears refreshRunning in the outer
        /// finally whatever happens.
        /// </summary>
        private async Task RefreshFromServerAsync(string productCode)

        {

            try

            {

                try

                {

                    // Waits for a pending deactivation call so validation does not overlap the
                    // server releasing the old instance; its outcome is ignored.
                    var pendingTask = startupRefreshTask;

                    if (pendingTask != null)

                    {

                        try

                        {

                            await pendingTask;

                        }

                        catch

                        {

                        }

                        startupRefreshTask = null;

                    }



                    var requestedLicenseKey = (productCode ?? Resources.TextResources.DefaultSymbolName()).Trim();

                    var machineId = LicenseStorage.GetMachineFingerprint();



                    // An empty key means no license: the cache is cleared and no server call is
                    // made.
                    if (string.IsNullOrEmpty(requestedLicenseKey))

                    {

                        lock (refreshLock)

                        {

                            cachedResult = null;

                            lastRefreshUtc = DateTime.UtcNow;

                        }

                        return;

                    }



                    // The per-key semaphore serialises refreshes in this process before the
                    // storage lock is taken with a 60-second timeout; the finally below releases
                    // both in reverse order.
                    var fileLock = FileLocks.GetOrAdd(options.StorageKey ?? Resources.TextResources.DefaultSymbolName(), _ => new SemaphoreSlim(1, 1));

                    await fileLock.WaitAsync().ConfigureAwait(false);

                    IDisposable storageLock = await LicenseStorage.AcquireLockAsync(options.StorageKey, TimeSpan.FromSeconds(60d)).ConfigureAwait(false);



                    try

                    {

                        TelvaVia.LicenseValidationResult result = null;

                        var existing = LicenseStorage.LoadLicense(options.StorageKey, requestedLicenseKey);

                        string cachedProductCode = existing?.InstanceId;

                        // A stored license carrying a BindId or MachineId counts as bound, which
                        // skips the instance-name check below.
                        bool isBound = existing != null
                            && (!string.IsNullOrEmpty(existing.BindId) || !string.IsNullOrEmpty(existing.MachineId));



                        using (var client = new LicenseClient(options.ApiToken, options.ClientSecret))

                        {

                            if (!string.IsNullOrEmpty(cachedProductCode))

                            {

                                // With a stored instance id, the existing activation is validated
                                // rather than a new one created.
                                result = await client.Validate(requestedLicenseKey, cachedProductCode, machineId);



                                // An unbound license whose server instance name looks like an
                                // eight-hex fingerprint but differs from this machine's is treated
                                // as inactive with a mismatch message, which sends it to
                                // reactivation below.
                                if (!isBound
                                    && result != null
                                    && result.IsActive
                                    && LooksLikeFullLicense(result.InstanceName)
                                    && !string.Equals(result.InstanceName, machineId, StringComparison.OrdinalIgnoreCase))

                                {

                                    result.IsActive = false;

                                    result.Message = Resources.TextResources.InstanceMismatchMessage();

                                }



                                // Any inactive answer, including the mismatch case, goes to
                                // validate-or-activate; a null answer stays null.
                                if (result != null && !result.IsActive)

                                    result = await ResolveProductLicenseForRuntimeAsync(client, requestedLicenseKey, machineId);

                            }

                            else

                            {

                                result = await ResolveProductLicenseForRuntimeAsync(client, requestedLicenseKey, machineId);

                            }

                        }



                        // Applies the product filter to results obtained through Validate as well,
                        // replacing an active result for a rejected product with the inactive
                        // local fallback.
                        if (result != null && result.IsActive && ShouldFallbackToServerProductActivate(result.ProductCode))

                            result = CreateLocalFallback(requestedLicenseKey, result.ProductCode, machineId);



                        if (result != null)

                        {

                            // Keeps the stored instance id when the server omits one, so the next
                            // refresh can validate the same activation.
                            if (result.IsActive && string.IsNullOrEmpty(result.InstanceId) && !string.IsNullOrEmpty(cachedProductCode))

                                result.InstanceId = cachedProductCode;



                            lock (refreshLock)

                            {

                                cachedResult = result;

                                lastRefreshUtc = DateTime.UtcNow;

                            }



                            // Only active results are stored; inactive ones replace the cache but
                            // leave storage untouched. A null result leaves the previous cache
                            // entry in place.
                            if (result.IsActive)

                                LicenseStorage.SaveLicense(result, options.StorageKey);

                        }



                        bool hasResult = result != null;

                        bool isOffline = false;

                        try

                        {

                            // A detector that throws counts as online.
                            isOffline = options.OfflineDetector != null && options.OfflineDetector();

                        }

                        catch

                        {

                            isOffline = false;

                        }



                        lock (refreshLock)

                        {

                            // The offline clock starts only when no server answer arrived and the
                            // detector reports offline. It keeps its first start time across later
                            // failures, and any answer or an online state clears it. Example:
                            // three offline failures ten minutes apart keep the time of the first.
                            if (hasResult || !isOffline)

                                invalidSinceUtc = DateTime.MinValue;

                            else if (invalidSinceUtc == DateTime.MinValue)

                                invalidSinceUtc = DateTime.UtcNow;

                        }

                    }

                    finally

                    {

                        try

                        {

                            storageLock?.Dispose();

                        }

                        catch

                        {

                        }

                        fileLock.Release();

                    }

                }

                catch (Exception)

                {

                }

            }

            finally

            {

                lock (refreshLock)

                {

                    refreshRunning = false;

                }

            }

        }

        /// <summary>
        /// True only when a filter is set, the product code is non-empty, and the filter rejects
        /// it; without a filter nothing falls back.
        /// </summary>
        private bool ShouldFallbackToServerProductActivate(string pcKey)
            => options.ProductFilter != null
               && !string.IsNullOrEmpty(pcKey)
               && !options.ProductFilter(pcKey);

        /// <summary>
        /// Builds an inactive result telling the user the product is not licensed on the configured
        /// ServerUrl. The product shown is cut at the first separator only when it occurs after
        /// position zero, so a code starting with the separator is shown whole.
        /// </summary>
        private TelvaVia.LicenseValidationResult CreateLocalFallback(string pcKey, string productCode, string machineId)
        {
            string displayProduct = productCode;
            int separatorIndex = displayProduct.IndexOf(Resources.TextResources.ProductCodeSeparator(), StringComparison.Ordinal);
            if (separatorIndex > 0)
                displayProduct = displayProduct.Substring(0, separatorIndex);

            var result = new TelvaVia.LicenseValidationResult
            {
                Key = pcKey,
                ProductCode = productCode,
                IsActive = false,
                Type = Resources.TextResources.FallbackLicenseType()
            };
            result.Message = $"{Resources.TextResources.ProductNotLicensedPrefix()}{displayProduct}{Resources.TextResources.ProductNotLicensedMiddle()}{options.ServerUrl}{Resources.TextResources.ProductNotLicensedSuffix()}";
            result.Source = Resources.TextResources.LocalFallbackSource();
            result.MachineId = machineId;
            return result;
        }
    }
}
