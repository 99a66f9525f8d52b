using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace App.Licensing
{
    public class LicenseClient : IDisposable
    {
        private readonly HttpClient httpClient;
        private readonly string baseUrl;
        private readonly string fallbackUrl;
        private bool disposed;
        public const string DefaultBaseUrl = "https://api.lemonsqueezy.com/v1/licenses";

        public LicenseClient(string serverUrl = DefaultBaseUrl, string fallbackServerUrl = null)
        {
            // A whitespace-only fallback means there is no fallback. Trailing slashes are trimmed
            // so that endpoint paths concatenate cleanly.
            fallbackUrl = string.IsNullOrWhiteSpace(fallbackServerUrl) ? null : fallbackServerUrl.TrimEnd('/');
            httpClient = new HttpClient();
            // A timeout throws, which the request methods catch and turn into null.
            httpClient.Timeout = TimeSpan.FromSeconds(15);
            var trimmedUrl = serverUrl?.TrimEnd('/');
            // Only null is rejected here. An empty string is accepted as the base URL.
            if (trimmedUrl == null) throw new ArgumentNullException(Resources.TextResources.E());
            baseUrl = trimmedUrl;
            httpClient.DefaultRequestHeaders.Accept.Clear();
            httpClient.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue(Resources.TextResources.e()));
        }

        public Task<TelvaVia.LicenseValidationResult> Activate(string licenseKey, string instanceName, string machineId)
            => PostLicenseRequest(Resources.TextResources.F(), new Dictionary<string, string>
            {
                { Resources.TextResources.f(), licenseKey ?? Resources.TextResources.DefaultSymbolName() },
                { Resources.TextResources.g(), instanceName ?? Resources.TextResources.DefaultSymbolName() }
            }, machineId);

        public async Task<TelvaVia.LicenseValidationResult> Validate(string licenseKey, string instanceId, string machineId)
        {
            var formFields = new Dictionary<string, string>
            {
                { Resources.TextResources.f(), licenseKey ?? Resources.TextResources.DefaultSymbolName() },
                { Resources.TextResources.gH(), instanceId ?? Resources.TextResources.DefaultSymbolName() }
            };

            var result = await PostLicenseRequest(Resources.TextResources.gP(), formFields, machineId).ConfigureAwait(false);
            // The fallback runs only when the primary call gave no result at all (exception,
            // timeout or empty body), not when the server answered with an inactive licence. An
            // identical fallback URL is skipped because it would repeat the same request. An
            // inactive fallback answer is turned into null rather than returned.
            if (result == null && fallbackUrl != null && !string.Equals(fallbackUrl, baseUrl, StringComparison.OrdinalIgnoreCase))
            {
                var fallbackResult = await PostLicenseRequest(Resources.TextResources.gP(), formFields, machineId, fallbackUrl).ConfigureAwait(false);
                return fallbackResult?.IsActive == true ? fallbackResult : null;
            }

            return result;
        }

        public async Task<bool> IsKeyValid(string licenseKey, string instanceId)
        {
            var answer = await CheckServer(baseUrl, licenseKey, instanceId).ConfigureAwait(false);
            // Only an inconclusive answer (5xx or exception) moves on to the fallback. A 4xx reply
            // from the primary is final and gives false.
            if (answer == null && fallbackUrl != null && !string.Equals(fallbackUrl, baseUrl, StringComparison.OrdinalIgnoreCase))
            {
                answer = await CheckServer(fallbackUrl, licenseKey, instanceId).ConfigureAwait(false);
            }
            // If both servers are inconclusive, the key counts as not valid.
            return answer.GetValueOrDefault();
        }

        private async Task<bool?> CheckServer(string url, string licenseKey, string instanceId)
        {
            try
            {
                var formFields = new Dictionary<string, string>
                {
                    { Resources.TextResources.f(), licenseKey ?? Resources.TextResources.DefaultSymbolName() },
                    { Resources.TextResources.gH(), instanceId ?? Resources.TextResources.DefaultSymbolName() }
                };
                var content = new FormUrlEncodedContent(formFields);
                var response = await httpClient.PostAsync(url + Resources.TextResources.gh(), content);

                // 5xx — treat as inconclusive so the caller can try the fallback server.
                if ((int)response.StatusCode >= 500) return null;
                if (!response.IsSuccessStatusCode) return false;

                var body = await response.Content.ReadAsStringAsync();
                using var document = JsonDocument.Parse(body);
                // A missing flag gives false. A non-boolean flag makes GetBoolean throw, so the
                // call returns null and the fallback is tried.
                return document.RootElement.TryGetProperty(Resources.TextResources.gI(), out var flag) && flag.GetBoolean();
            }
            catch
            {
                return null;
            }
        }

        private async Task<TelvaVia.LicenseValidationResult> PostLicenseRequest(string endpoint, Dictionary<string, string> formFields, string machineId, string serverUrl = null)
        {
            try
            {
                var content = new FormUrlEncodedContent(formFields);
                var response = await httpClient.PostAsync((serverUrl ?? baseUrl) + endpoint, content);
                // The body is parsed whatever the status code, so an error reply with a JSON body
                // still yields a result, usually an inactive one.
                var body = await response.Content.ReadAsStringAsync();
                // An empty body returns null, which lets Validate try the fallback server.
                if (string.IsNullOrEmpty(body)) return null;

                using var document = JsonDocument.Parse(body);
                var root = document.RootElement;

                // --- activated / valid flag ---
                var activated = false;
                // Either flag can mark the licence activated, but only a JSON true counts. A
                // string such as "true" does not.
                if (root.TryGetProperty(Resources.TextResources.gi(), out var flag) && flag.ValueKind == JsonValueKind.True)
                    activated = true;
                else if (root.TryGetProperty(Resources.TextResources.gJ(), out flag) && flag.ValueKind == JsonValueKind.True)
                    activated = true;

                // --- error message ---
                string error = null;
                // A value that is neither a string nor null makes GetString throw, and then the
                // whole call returns null.
                if (root.TryGetProperty(Resources.TextResources.gj(), out var errorElement) && errorElement.ValueKind != JsonValueKind.Null)
                    error = errorElement.GetString();

                // --- license status and dates ---
                string status = null;
                DateTime? expiresAt = null, activatedAt = null;
                if (root.TryGetProperty(Resources.TextResources.f(), out var license) && license.ValueKind == JsonValueKind.Object)
                {
                    if (license.TryGetProperty(Resources.TextResources.gK(), out var statusElement) && statusElement.ValueKind == JsonValueKind.String)
                        status = statusElement.GetString();

                    if (license.TryGetProperty(Resources.TextResources.gk(), out var expiresElement) && expiresElement.ValueKind == JsonValueKind.String)
                    {
                        // Dates that fail to parse stay null, so an unreadable expiry reads as no
                        // expiry and gives 0 days remaining.
                        if (DateTime.TryParse(expiresElement.GetString(), out var expires))
                            expiresAt = expires.ToUniversalTime();
                    }

                    if (license.TryGetProperty(Resources.TextResources.gL(), out var activatedElement) && activatedElement.ValueKind == JsonValueKind.String)
                    {
                        if (DateTime.TryParse(activatedElement.GetString(), out var activatedDate))
                            activatedAt = activatedDate.ToUniversalTime();
                    }
                }

                // --- instance id and name ---
                string instanceId = null;
                string instanceName = null;
                if (root.TryGetProperty(Resources.TextResources.gl(), out var instance) &&
                    instance.ValueKind == JsonValueKind.Object)
                {
                    if (instance.TryGetProperty(Resources.TextResources.gM(), out var idElement) &&
                        idElement.ValueKind == JsonValueKind.String)
                        instanceId = idElement.GetString();

                    if (instance.TryGetProperty(Resources.TextResources.gm(), out var nameElement) &&
                        nameElement.ValueKind == JsonValueKind.String)
                        instanceName = nameElement.GetString();
                }

                // --- product code ---
                string productCode = null;
                if (root.TryGetProperty(Resources.TextResources.gN(), out var meta) && meta.ValueKind == JsonValueKind.Object)
                {
                    if (meta.TryGetProperty(Resources.TextResources.gn(), out var codeElement) && codeElement.ValueKind == JsonValueKind.String)
                        productCode = codeElement.GetString();
                }

                // --- days remaining ---
                var daysRemaining = 0;
                if (expiresAt.HasValue)
                {
                    // Partial days round up. 2.3 days left gives 3, 0.1 gives 1, and any past
                    // expiry gives 0.
                    var totalDays = (expiresAt.Value - DateTime.UtcNow).TotalDays;
                    daysRemaining = totalDays > 0 ? (int)Math.Ceiling(totalDays) : 0;
                }

                // --- valid = activated and status active or missing ---
                var isActive = activated && (status == Resources.TextResources.O() || string.IsNullOrEmpty(status));

                return new TelvaVia.LicenseValidationResult
                {
                    Key = formFields.ContainsKey(Resources.TextResources.f()) ? formFields[Resources.TextResources.f()] : (Resources.TextResources.DefaultSymbolName()),
                    ProductCode = productCode ?? (Resources.TextResources.DefaultSymbolName()),
                    IsActive = isActive,
                    Type = status ?? (activated ? Resources.TextResources.O() : (error ?? Resources.TextResources.n())),
                    ActivationDate = activatedAt,
                    ExpirationDate = expiresAt,
                    DaysRemaining = daysRemaining,
                    Message = error ?? (activated ? (Resources.TextResources.go()) : (Resources.TextResources.gO())),
                    Source = Resources.TextResources.k(),
                    MachineId = machineId,
                    InstanceId = instanceId,
                    InstanceName = instanceName,
                    LastValidatedUtc = isActive ? (DateTime?)DateTime.UtcNow : null
                };
            }
            catch
            {
                return null;
            }
        }

        public void Dispose()
        {
            // Dispose can be called more than once. Later calls do nothing.
            if (disposed) return;
            httpClient?.Dispose();
            disposed = true;
        }
    }
}
