using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using TextResources = Resources.TextResources;

namespace Indicator18
{
    public sealed partial class Indicator18
    {
        private static class LicenseGateViewHelper
        {
            internal const string DefaultColorTag = nameof(DefaultColorTag);
        }

        private static class LicenseProductCodes
        {
            internal const string TrialFamily = nameof(TrialFamily);
        }

        private static class VelnoLiaStudioDataLicense
        {
            internal const string CloudStudioHostTag = "cloudstudiohosttag", StudioOnlyStatusLabel = nameof(StudioOnlyStatusLabel);
        }

        private static class OvServerPublicApi
        {
            internal const string TrialAlreadyUsed = nameof(TrialAlreadyUsed);

            internal sealed class TrialClaim { public bool Started; public string Error; }

            internal sealed class UpdateInfo { public string LatestVersion, DownloadLink, Notes; }

            /// <summary>
            /// Posts the trial claim for the key (ClaimRequest sends it and sets the claim flags)
            /// and reports what the server answered. Blocks for up to the request timeout.
            /// </summary>
            internal static TrialClaim TryRegisterTrial(string key)
            {
                new ClaimRequest { Name = key }.PostTrialClaim();
                return new TrialClaim { Started = _ovTgClaimOk, Error = _ovTrialBlocked ? TrialAlreadyUsed : null };
            }

            /// <summary>
            /// Reads the release page and returns the version found there, or null when the page
            /// cannot be read or holds no version. The caller compares it with currentVersion.
            /// </summary>
            internal static UpdateInfo TryGetUpdateInfo(string currentVersion)
            {
                try
                {
                    using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(5d) })
                    {
                        string url = TextResources.UpdateCheckUrl();
                        Match m = Regex.Match(client.GetStringAsync(url).GetAwaiter().GetResult(), TextResources.VersionPattern());
                        return m.Success ? new UpdateInfo { LatestVersion = m.Groups[1].Value, DownloadLink = url } : null;
                    }
                }
                catch { return null; }
            }
        }

        /// <summary>One buffered trade sent to the detection server.</summary>
        internal struct OrderLine
        {
            private long quantity;
            private double unitPrice, weight;
            private int rank;
            public long GetQuantity() => quantity;
            public void SetQuantity(long v) => quantity = v;
            public void SetUnitPrice(double v) => unitPrice = v;
            public void SetWeight(double v) => weight = v;
            public void SetRank(int v) => rank = v;
            internal object[] ToArray() => new object[] { quantity, unitPrice, weight, rank };
        }

        /// <summary>Detection settings sent with a batch.</summary>
        internal struct ShipmentOptions
        {
            private int priority, days;
            private double distance, weight, cost;
            public void SetPriority(int v) => priority = v;
            public void SetDistance(double v) => distance = v;
            public void SetWeight(double v) => weight = v;
            public void SetDays(int v) => days = v;
            public void SetCost(double v) => cost = v;
            internal object[] ToArray() => new object[] { priority, distance, weight, days, cost };
        }

        /// <summary>A big-trade event detected by the server.</summary>
        internal sealed class ServerEvent
        {
            public long TimestampMs;
            public double Price, LowPrice, HighPrice, BuyVolume, SellVolume, Delta;
            public int Side;
        }

        /// <summary>
        /// Client of the detection server: it logs in with the licence key and machine
        /// fingerprint, then posts batches of trades and reads back the detected events. A null
        /// address means the configured server. Any failure gives false or null.
        /// </summary>
        internal sealed class QuoteClient
        {
            private static readonly JsonSerializerOptions Json = new JsonSerializerOptions { IncludeFields = true };
            private readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(10d) };
            private readonly string url;
            private string key, machine;

            public QuoteClient(string serverUrl) { url = serverUrl ?? TextResources.DefaultServerUrl(); }

            private Task<HttpResponseMessage> PostAsync(object[] body) =>
                http.PostAsync(url, new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, TextResources.e()));

            public async Task<bool> LoginAsync(string licenseKey, string machineId)
            {
                try
                {
                    using (HttpResponseMessage r = await PostAsync(new object[] { licenseKey, machineId }).ConfigureAwait(false))
                    {
                        if (!r.IsSuccessStatusCode) return false;
                        key = licenseKey; machine = machineId;
                        return true;
                    }
                }
                catch { return false; }
            }

            public async Task<ServerEvent[]> FetchQuotesAsync(OrderLine[] ticks, ShipmentOptions options)
            {
                try
                {
                    using (HttpResponseMessage r = await PostAsync(new object[] { key, machine, options.ToArray(), Array.ConvertAll(ticks, t => t.ToArray()) }).ConfigureAwait(false))
                        return r.IsSuccessStatusCode ? JsonSerializer.Deserialize<ServerEvent[]>(await r.Content.ReadAsStringAsync().ConfigureAwait(false), Json) : null;
                }
                catch { return null; }
            }
        }
    }
}
