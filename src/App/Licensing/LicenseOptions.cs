/*
 * Holds the settings LicenseManager reads for server access, storage, cache lifetime, product
 * filtering and offline tolerance, each settable and starting from a default.
 */
using System;



namespace App.Licensing

{

    public sealed class LicenseOptions

    {

        public string ServerUrl { get; set; } = Resources.TextResources.DefaultServerUrl();

        public string ProductName { get; set; } = Resources.TextResources.DefaultSymbolName();

        public string ApiToken { get; set; } = Resources.TextResources.DefaultApiToken();

        public string ClientSecret { get; set; }

        public string ClientName { get; set; } = Resources.TextResources.DefaultSymbolName();

        public string StorageKey { get; set; } = Resources.TextResources.DefaultStorageKey();



        public int MaxCacheDays { get; set; } = 7;

        public bool BypassLicensing { get; set; } = false;

        public Func<string, bool> ProductFilter { get; set; }

        public Func<bool> OfflineDetector { get; set; }

        /// <summary>
        /// Minutes a cached license stays accepted while offline without a server answer; a
        /// negative value disables expiry.
        /// </summary>
        public int OfflineGraceMinutes { get; set; } = 120;

        /// <summary>
        /// Spacing of automatic refreshes while offline; zero or less turns them off.
        /// </summary>
        public int RevalidateIntervalSeconds { get; set; } = 300;

    }

}
