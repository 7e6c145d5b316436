using System;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Nop.Core.Domain.Customers;
using Nop.Services.Configuration;
using Nop.Services.Logging;
using Nop.Services.Plugins;

namespace Nop.Plugin.Misc.SalesCommissions.Licensing
{
    /// <summary>
    /// Online half of the hybrid license check. A signed <c>LSIG1.</c> license stays the entitlement authority;
    /// this service POSTs to the license server to ask whether the key is genuine and live, and caches the signed
    /// <c>LSVR1.</c> verdict, with a fresh per-request nonce + timestamp for replay/tamper protection.
    ///
    /// <para>Fail-OPEN: a network error, non-200, unverifiable response, timeout, missing host, or a disabled
    /// state all leave the offline decision unchanged — the cached verdict is not touched; only the last attempt
    /// and its error are recorded.</para>
    /// </summary>
    public class LicenseHeartbeatService : ILicenseHeartbeatService
    {
        private readonly ISalesCommissionsLicenseService _licenseService;
        private readonly IHttpClientFactory _httpClientFactory;
        private readonly ILogger _logger;
        private readonly IPluginService _pluginService;
        private readonly ISettingService _settingService;

        public LicenseHeartbeatService(
            ISalesCommissionsLicenseService licenseService,
            IHttpClientFactory httpClientFactory,
            ILogger logger,
            IPluginService pluginService,
            ISettingService settingService)
        {
            _licenseService = licenseService;
            _httpClientFactory = httpClientFactory;
            _logger = logger;
            _pluginService = pluginService;
            _settingService = settingService;
        }

        /// <summary>Fresh 16-byte per-request correlation token, Base64Url without padding.</summary>
        private static string NewNonce() => LicenseBase64Url.Encode(RandomNumberGenerator.GetBytes(16));

        /// <summary>Installed plugin version string for the request body; "unknown" if it cannot be read.</summary>
        private async Task<string> GetPluginVersionAsync()
        {
            try
            {
                // An exception or a null descriptor yields "unknown", so a plugin-lookup problem
                // never aborts the heartbeat.
                var descriptor = await _pluginService.GetPluginDescriptorBySystemNameAsync<IPlugin>(
                    SalesCommissionsLicenseDefaults.ProductSystemName);
                return descriptor?.Version ?? "unknown";
            }
            catch
            {
                return "unknown";
            }
        }

        /// <summary>Records a failed/unverifiable attempt for the admin card and stamps the last-attempt time.</summary>
        private async Task RecordFailureAsync(SalesCommissionsSettings settings, string attemptUtc, string error)
        {
            // Only the attempt time and error are written; the cached verdict and the first-seen
            // stamps stay as they were, which is what keeps a failure fail-open.
            settings.OnlineValidationLastAttemptAtUtc = attemptUtc;
            settings.OnlineValidationLastError = error;

            await _settingService.SaveSettingAsync(settings, s => s.OnlineValidationLastAttemptAtUtc);
            await _settingService.SaveSettingAsync(settings, s => s.OnlineValidationLastError);
            // Cleared after saving so the next LoadSettingAsync sees the new values rather than a
            // cached copy.
            await _settingService.ClearCacheAsync();
        }

        public virtual async Task<LicenseHeartbeatOutcome> SendAsync()
        {
            // Enforcement off: no network at all.
            if (!SalesCommissionsLicenseDefaults.EnforcementOn)
                return LicenseHeartbeatOutcome.Disabled();

            // Taken once, before any work, so the attempt time, received time and first-seen
            // stamps of one run all share the same round-trip ("O") value.
            var attemptUtc = DateTime.UtcNow.ToString("O");
            var settings = await _settingService.LoadSettingAsync<SalesCommissionsSettings>();

            try
            {
                var status = await _licenseService.GetStatusAsync();
                var host = status.CurrentHost;
                // Without a host there is nothing to bind the verdict to, so no request is sent
                // and the attempt counts as a failure.
                if (string.IsNullOrWhiteSpace(host))
                {
                    await RecordFailureAsync(settings, attemptUtc, "no host");
                    return LicenseHeartbeatOutcome.Failed("no host");
                }

                // The nonce and client timestamp are passed to the verifier below, so a response
                // is accepted only if it echoes this exact request.
                var nonce = NewNonce();
                var clientTimestamp = DateTime.UtcNow.ToString("O");

                var request = new ValidationRequest
                {
                    Schema = SalesCommissionsLicenseDefaults.ValidationRequestSchema,
                    Product = SalesCommissionsLicenseDefaults.ProductSystemName,
                    Domain = host,
                    LicenseKey = string.IsNullOrWhiteSpace(settings.LicenseKey) ? null : settings.LicenseKey.Trim(),
                    Nonce = nonce,
                    ClientTimestamp = clientTimestamp,
                    PluginVersion = await GetPluginVersionAsync(),
                    NopVersion = "4.80.9"
                };

                var client = _httpClientFactory.CreateClient(SalesCommissionsLicenseDefaults.HeartbeatHttpClientName);
                // One token covers both the POST and reading the body, so the whole exchange
                // shares the single 8-second budget.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(
                    SalesCommissionsLicenseDefaults.OnlineValidationTimeoutSeconds));

                using var httpResponse = await client.PostAsJsonAsync(
                    SalesCommissionsLicenseDefaults.LicenseServerValidateUrl, request, cts.Token);

                if (!httpResponse.IsSuccessStatusCode)
                {
                    var error = $"HTTP {(int)httpResponse.StatusCode}";
                    await RecordFailureAsync(settings, attemptUtc, error);
                    return LicenseHeartbeatOutcome.Failed(error);
                }

                var envelope = await httpResponse.Content.ReadFromJsonAsync<ValidationResponseEnvelope>(cts.Token);
                // A null or missing envelope flows into Verify as null and ends up as "unverified
                // response" instead of throwing.
                var payload = ValidationResponseVerifier.Verify(envelope?.Response, host, nonce, clientTimestamp);
                if (payload == null)
                {
                    await RecordFailureAsync(settings, attemptUtc, "unverified response");
                    return LicenseHeartbeatOutcome.Failed("unverified response");
                }

                // A verified payload with no status becomes an empty string, which counts as
                // neither Revoked nor NotFound and so resets both stamps.
                var verdictStatus = payload.Status ?? string.Empty;
                // The raw signed token is stored, not the parsed payload, so readers can verify it
                // again themselves.
                settings.OnlineValidationResponse = envelope.Response;
                settings.OnlineValidationReceivedAtUtc = attemptUtc;
                settings.OnlineValidationLastAttemptAtUtc = attemptUtc;
                settings.OnlineValidationLastError = string.Empty;

                // Revoked: stamp the first-seen time once; any other answer resets it.
                if (verdictStatus.Equals("Revoked", StringComparison.OrdinalIgnoreCase))
                {
                    // Kept if already set, so repeated Revoked answers measure from the first one;
                    // e.g. Revoked on day 1 and day 2 keeps the day-1 time.
                    if (string.IsNullOrEmpty(settings.OnlineValidationRevokedFirstSeenAtUtc))
                        settings.OnlineValidationRevokedFirstSeenAtUtc = attemptUtc;
                }
                else
                {
                    settings.OnlineValidationRevokedFirstSeenAtUtc = string.Empty;
                }

                // NotFound: stamp the first-seen time once. Any answer that is not NotFound resets it,
                // so transient blips never accumulate.
                if (verdictStatus.Equals("NotFound", StringComparison.OrdinalIgnoreCase))
                {
                    if (string.IsNullOrEmpty(settings.OnlineValidationNotFoundFirstSeenAtUtc))
                        settings.OnlineValidationNotFoundFirstSeenAtUtc = attemptUtc;
                }
                else
                {
                    settings.OnlineValidationNotFoundFirstSeenAtUtc = string.Empty;
                }

                // Each property is saved separately and the cache is cleared only after all six
                // are written.
                await _settingService.SaveSettingAsync(settings, s => s.OnlineValidationResponse);
                await _settingService.SaveSettingAsync(settings, s => s.OnlineValidationReceivedAtUtc);
                await _settingService.SaveSettingAsync(settings, s => s.OnlineValidationLastAttemptAtUtc);
                await _settingService.SaveSettingAsync(settings, s => s.OnlineValidationLastError);
                await _settingService.SaveSettingAsync(settings, s => s.OnlineValidationRevokedFirstSeenAtUtc);
                await _settingService.SaveSettingAsync(settings, s => s.OnlineValidationNotFoundFirstSeenAtUtc);
                await _settingService.ClearCacheAsync();

                // The offline decision depends on the cached verdict, so it must be re-evaluated.
                _licenseService.InvalidateCache();

                return LicenseHeartbeatOutcome.Ok(verdictStatus);
            }
            catch (Exception exception) // includes TaskCanceledException from the 8s timeout — fail open.
            {
                await _logger.WarningAsync(
                    "SalesCommissions: online license validation attempt failed (failing open).",
                    exception: exception);

                try
                {
                    // Wrapped separately because a settings store failure here would otherwise
                    // escape the fail-open path.
                    await RecordFailureAsync(settings, attemptUtc, "unavailable");
                }
                catch
                {
                    // Never let bookkeeping throw out of the fail-open path.
                }

                return LicenseHeartbeatOutcome.Failed("unavailable");
            }
        }

        public virtual async Task RunDueAsync()
        {
            // Enforcement off: no-op before any work.
            if (!SalesCommissionsLicenseDefaults.EnforcementOn)
                return;

            var settings = await _settingService.LoadSettingAsync<SalesCommissionsSettings>();

            // A missing or unparsable received time makes the run due, so a fresh install or a
            // corrupt value triggers a send at once.
            var due = true;
            if (DateTime.TryParse(
                    settings.OnlineValidationReceivedAtUtc,
                    null,
                    DateTimeStyles.RoundtripKind,
                    out var receivedUtc))
            {
                // Jittered window: 24h + [0..60] minutes, so cached verdicts spread their refresh load.
                var offsetMinute = RandomNumberGenerator.GetInt32(0, 61);
                var window = TimeSpan.FromHours(SalesCommissionsLicenseDefaults.OnlineValidationRefreshHours)
                             + TimeSpan.FromMinutes(offsetMinute);
                // Converted to UTC because RoundtripKind keeps the offset kind from the stored
                // string.
                due = DateTime.UtcNow - receivedUtc.ToUniversalTime() >= window;
            }

            if (due)
                await SendAsync();
        }
    }
}
