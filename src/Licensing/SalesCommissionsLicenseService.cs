using Microsoft.AspNetCore.Hosting;
using LinqToDB.Async;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Plugin.Misc.SalesCommissions.Domain;
using Nop.Data;
using Nop.Services.Configuration;
using Nop.Services.Logging;
using Nop.Services.Stores;

namespace Nop.Plugin.Misc.SalesCommissions.Licensing;

/// <summary>
/// License evaluation: per-store host resolution, a signed <c>LSP1</c> license key stored in
/// plugin settings, an optional signed validation response (<c>LSVR1</c>), and a small
/// <see cref="IStaticCacheManager"/> cache.
///
/// When the store is clearly unlicensed, activating another salesperson is locked once two
/// active salespeople exist. On any error every public method fails open so a licensing
/// fault can never lock the store admin out of their data.
/// </summary>
public class SalesCommissionsLicenseService : ISalesCommissionsLicenseService
{
    #region Fields

    private readonly ILogger _logger;
    private readonly IRepository<Salesperson> _salespersonRepository;
    private readonly ISettingService _settingService;
    private readonly IStaticCacheManager _staticCacheManager;
    private readonly IStoreContext _storeContext;
    private readonly IStoreService _storeService;
    private readonly IWebHelper _webHelper;

    #endregion

    #region Ctor

    public SalesCommissionsLicenseService(
        ILogger logger,
        IRepository<Salesperson> salespersonRepository,
        ISettingService settingService,
        IStaticCacheManager staticCacheManager,
        IStoreContext storeContext,
        IStoreService storeService,
        IWebHelper webHelper,
        IWebHostEnvironment webHostEnvironment)
    {
        _logger = logger;
        _salespersonRepository = salespersonRepository;
        _settingService = settingService;
        _staticCacheManager = staticCacheManager;
        _storeContext = storeContext;
        _storeService = storeService;
        _webHelper = webHelper;
    }

    #endregion

    #region Utilities

    /// <summary>
    /// Normalizes a host: lowercased, without scheme, path, port, leading "www.", or a trailing dot.
    /// </summary>
    private static string NormalizeHost(string value)
    {
        // A blank value gives an empty host, and HostMatchesDomain never matches an empty host, so
        // a store without a resolvable address is never authorized.
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var host = value.Trim().ToLowerInvariant();

        var schemeIndex = host.IndexOf("://", StringComparison.Ordinal);
        if (schemeIndex >= 0)
        {
            host = host[(schemeIndex + 3)..];
        }

        var pathIndex = host.IndexOf('/');
        if (pathIndex >= 0)
        {
            host = host[..pathIndex];
        }

        var portIndex = host.IndexOf(':');
        if (portIndex >= 0)
        {
            host = host[..portIndex];
        }

        if (host.StartsWith("www.", StringComparison.Ordinal))
        {
            host = host[4..];
        }

        host = host.TrimEnd('.');

        // Convert internationalized hosts to their ASCII (punycode) form.
        try
        {
            // GetAscii throws on labels it cannot map, such as an empty host. The catch then keeps
            // the lowercased form, so this method never throws.
            host = new System.Globalization.IdnMapping().GetAscii(host);
        }
        catch
        {
            // Keep the normalized host if conversion fails
        }

        return host;
    }

    /// <summary>
    /// Host-suffix match that treats a host equal to the domain as authorized, and otherwise
    /// requires a boundary-aligned subdomain.
    /// </summary>
    private static bool HostMatchesDomain(string host, string domain)
    {
        if (string.IsNullOrEmpty(host) || string.IsNullOrEmpty(domain))
        {
            return false;
        }

        // Prefixing "." keeps the match on a label boundary. "a.shop.example" matches
        // "shop.example", but "myshop.example" does not. The comparison is ordinal, so both sides
        // must already be lowercased.
        return host.Equals(domain, StringComparison.Ordinal) || host.EndsWith("." + domain, StringComparison.Ordinal);
    }

    #endregion

    #region Methods

    /// <summary>
    /// Resolves the current store's host and evaluates its license.
    /// </summary>
    public virtual async Task<SalesCommissionsLicenseStatus> GetStatusAsync()
    {
        var storeId = await _storeContext.GetActiveStoreScopeConfigurationAsync();
        var host = await ResolveStoreHostAsync(storeId);

        return await ResolveStatusForHostAsync(host);
    }

    /// <summary>
    /// Salesperson activation lock: when the store is clearly unlicensed, activation is locked
    /// once two active salespeople exist. Fails open.
    /// </summary>
    public virtual async Task<bool> IsSalespersonActivationLockedAsync(int storeId)
    {
        try
        {
            // Any state other than clearly unlicensed leaves activation open. This includes a
            // valid license, grace, fail-open and enforcement off.
            if (!await IsStoreClearlyUnlicensedAsync(storeId))
            {
                return false;
            }

            var activeCount = await CountActiveSalespeopleAsync();

            // With two active salespeople the count is 2, so the lock holds and no third can be
            // activated.
            return activeCount >= 2;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// True when the store is clearly unlicensed. Fails open.
    /// </summary>
    public virtual async Task<bool> IsTrialWatermarkRequiredAsync(int storeId)
        => await IsStoreClearlyUnlicensedAsync(storeId);

    /// <summary>
    /// (active salespeople, limit of two). Fails open as (0, two).
    /// </summary>
    public virtual async Task<(int ActiveSalespeople, int Limit)> GetTrialUsageAsync(int storeId)
    {
        try
        {
            // This limit must stay equal to the threshold in IsSalespersonActivationLockedAsync.
            return (await CountActiveSalespeopleAsync(), 2);
        }
        catch
        {
            return (0, 2);
        }
    }

    /// <summary>
    /// Invalidates the cached license status so a freshly entered key takes effect
    /// immediately.
    /// </summary>
    public virtual void InvalidateCache()
    {
        // The per-host keys all start with this prefix, so one call clears the status of every
        // store host.
        _staticCacheManager.RemoveByPrefixAsync("Nop.plugin.misc.salescommissions.license.status");
    }

    /// <summary>
    /// True only when enforcement is on and the store's license is definitively
    /// unlicensed. Fails open (false).
    /// </summary>
    protected virtual async Task<bool> IsStoreClearlyUnlicensedAsync(int storeId)
    {
        try
        {
            var host = await ResolveStoreHostAsync(storeId);
            var status = await ResolveStatusForHostAsync(host);

            // A fail-open status has IsValid true and enforcement off, so evaluation errors never
            // count as unlicensed.
            return status.IsEnforcementEnabled && !status.IsValid && !status.IsDevelopmentHost && !status.IsFailOpen;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Counts non-deleted active salespeople.</summary>
    private async Task<int> CountActiveSalespeopleAsync()
        => await _salespersonRepository.Table
            .CountAsync(s => s.Active && !s.Deleted);

    /// <summary>
    /// Resolves the cached status for a host. The cache is keyed by the normalized host.
    /// </summary>
    private async Task<SalesCommissionsLicenseStatus> ResolveStatusForHostAsync(string host)
    {
        var cacheKey = _staticCacheManager.PrepareKeyForDefaultCache(
            new CacheKey("Nop.plugin.misc.salescommissions.license.status." + host));

        // The cache is keyed per normalized host. A fail-open status returned by BuildStatusAsync
        // is cached like any other status.
        return await _staticCacheManager.GetAsync(cacheKey, async () => await BuildStatusAsync(host));
    }

    /// <summary>Verifies <c>LSP1</c> + <c>LSVR1</c> and merges them into a final status.</summary>
    private async Task<SalesCommissionsLicenseStatus> BuildStatusAsync(string host)
    {
        try
        {
            if (!SalesCommissionsLicenseDefaults.EnforcementOn)
            {
                return new SalesCommissionsLicenseStatus { IsValid = true, IsEnforcementEnabled = false, CurrentHost = host };
            }

            var settings = await _settingService.LoadSettingAsync<SalesCommissionsSettings>();
            // The online layer is read before the key is checked, so its diagnostics appear even
            // when no verifiable key is stored.
            var online = EvaluateOnlineLayer(host, settings);

            var payload = LicenseVerifier.Verify(settings.LicenseKey);
            if (payload is null)
            {
                return new SalesCommissionsLicenseStatus
                {
                    IsValid = false,
                    IsEnforcementEnabled = true,
                    CurrentHost = host,
                    OnlineStatus = online.Status,
                    OnlineEnforced = online.Enforce,
                    IsOnlineObservation = online.IsObservation,
                    OnlineReceivedAtUtc = online.ReceivedAt,
                    OnlineLastAttemptAtUtc = online.LastAttempt,
                    OnlineLastError = online.LastError
                };
            }

            // Licensed domains are only trimmed and lowercased, not passed through NormalizeHost.
            // They must be signed in the same form the host normalizes to.
            var licensedDomains = (payload.Domains ?? [])
                .Where(d => !string.IsNullOrWhiteSpace(d))
                .Select(d => d.Trim().ToLowerInvariant())
                .ToArray();

            var now = DateTime.UtcNow;
            // Grace covers 14 days past expiry. A license that expired 10 days ago is in grace and
            // still valid; one that expired 15 days ago is expired. A null expiry never expires.
            var isExpired = payload.ExpiresAt.HasValue && payload.ExpiresAt.Value < now;
            var isInGrace = isExpired && payload.ExpiresAt!.Value.AddDays(14) >= now;
            var isException = isExpired && !isInGrace;

            // Only an explicit Trial type is gated.
            var isTrial = string.Equals(payload.Type, "Trial", StringComparison.OrdinalIgnoreCase);

            // A MaxDomains of zero or less means every listed domain counts. With 5 listed and
            // MaxDomains 2, only the first two in signed order authorize a host.
            var maxDomains = payload.MaxDomains > 0 ? payload.MaxDomains : licensedDomains.Length;
            var limitedDomains = licensedDomains.Take(maxDomains).ToArray();
            var isAuthorized = limitedDomains.Any(d => HostMatchesDomain(host, d));

            var isValid = isAuthorized && !isTrial && !isException;

            // Online enforcement: when the online verdict is applicable and enforced, a revoked
            // or long-NotFound verdict drops an otherwise valid license.
            var isRevokedOnline = false;
            // The online verdict can only take validity away, never grant it. It applies only when
            // the response is fresh, bound to this host and enforced.
            if (isValid && online.Applicable && online.Enforce)
            {
                if (online.Revoked)
                {
                    isValid = false;
                    isRevokedOnline = true;
                }
                else if (online.NotFoundPersistent)
                {
                    isValid = false;
                }
            }

            return new SalesCommissionsLicenseStatus
            {
                IsValid = isValid,
                IsEnforcementEnabled = true,
                HasSignedLicense = true,
                IsExpired = isException,
                IsInGracePeriod = isInGrace && isAuthorized && !isTrial,
                IsDevelopmentHost = false,
                Edition = payload.Edition,
                Tier = payload.Tier,
                Type = payload.Type,
                LicensedDomains = licensedDomains,
                MaxDomains = maxDomains,
                ExpiresAtUtc = payload.ExpiresAt,
                LicensedTo = payload.LicensedTo,
                CurrentHost = host,
                IsRevokedOnline = isRevokedOnline,
                OnlineStatus = online.Status,
                OnlineEnforced = online.Enforce,
                IsOnlineObservation = online.IsObservation,
                OnlineReceivedAtUtc = online.ReceivedAt,
                OnlineLastAttemptAtUtc = online.LastAttempt,
                OnlineLastError = online.LastError
            };
        }
        catch (Exception ex)
        {
            await _logger.ErrorAsync($"SalesCommissions: license evaluation failed for host '{host}'; failing open so nothing is gated.", ex);

            return SalesCommissionsLicenseStatus.FailOpen(host);
        }
    }

    /// <summary>Resolves the host of a store: the configured store url, then hosts, then the absolute base URL.</summary>
    private async Task<string> ResolveStoreHostAsync(int storeId)
    {
        try
        {
            // A storeId of 0 or less means the store of the current request.
            var store = storeId > 0
                ? await _storeService.GetStoreByIdAsync(storeId)
                : await _storeContext.GetCurrentStoreAsync();

            if (store is not null)
            {
                if (!string.IsNullOrWhiteSpace(store.Url))
                {
                    return NormalizeHost(store.Url);
                }

                if (!string.IsNullOrWhiteSpace(store.Hosts))
                {
                    // Only the first entry of the comma, semicolon or newline separated list is
                    // used.
                    var firstHost = store.Hosts
                        .Split(new[] { ',', ';', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                        .FirstOrDefault();

                    if (!string.IsNullOrWhiteSpace(firstHost))
                    {
                        return NormalizeHost(firstHost);
                    }
                }
            }
        }
        catch
        {
            // Fall through to the absolute base URL.
        }

        // This is reached when there is no store, no Url and no Hosts, or when store lookup threw.
        return NormalizeHost(_webHelper.GetStoreLocation());
    }

    /// <summary>
    /// Evaluates the stored online (<c>LSVR1</c>) verdict for <paramref name="host"/>. Pure — no I/O.
    /// The layer is <see cref="OnlineLayerResult.Applicable"/> only for a verifiable, fresh response
    /// bound to the host; an unverifiable response is <c>Invalid</c>, and a stale or future-dated
    /// response is <c>Stale</c>.
    /// </summary>
    private static OnlineLayerResult EvaluateOnlineLayer(string host, SalesCommissionsSettings settings)
    {
        // An unparsable or missing attempt time becomes null and is shown only in diagnostics.
        var lastAttempt = DateTime.TryParse(settings.OnlineValidationLastAttemptAtUtc,
            null, System.Globalization.DateTimeStyles.RoundtripKind, out var parsedAttempt)
            ? parsedAttempt.ToUniversalTime()
            : (DateTime?)null;

        var lastError = string.IsNullOrEmpty(settings.OnlineValidationLastError)
            ? null
            : settings.OnlineValidationLastError;

        // With no stored response the layer is not applicable, so the signed key alone decides.
        if (string.IsNullOrWhiteSpace(settings.OnlineValidationResponse))
        {
            return new OnlineLayerResult { Status = "None", LastAttempt = lastAttempt, LastError = lastError };
        }

        // Signature, schema, product and the host the response is bound to.
        var response = ValidationResponseVerifier.Verify(settings.OnlineValidationResponse, host);
        if (response is null)
        {
            return new OnlineLayerResult { Status = "Invalid", LastAttempt = lastAttempt, LastError = lastError };
        }

        // A verified response without a parsable receive time is treated as Invalid, so it cannot
        // be enforced.
        if (!DateTime.TryParse(settings.OnlineValidationReceivedAtUtc,
                null, System.Globalization.DateTimeStyles.RoundtripKind, out var receivedParsed))
        {
            return new OnlineLayerResult { Status = "Invalid", LastAttempt = lastAttempt, LastError = lastError };
        }

        var receivedAt = receivedParsed.ToUniversalTime();

        // A response received too long ago, or with a server time too far in the future, is stale.
        var utcNow = DateTime.UtcNow;
        // Stale after 7 days. A server time more than 2 days in the future also counts as stale,
        // while an unparsable server time is ignored. A stale verdict is never applicable or
        // enforced.
        var isStale = utcNow - receivedAt > TimeSpan.FromDays(7);
        if (DateTime.TryParse(response.ServerTime, null,
                System.Globalization.DateTimeStyles.RoundtripKind, out var serverTime)
            && serverTime.ToUniversalTime() > utcNow.AddDays(2))
        {
            isStale = true;
        }

        // A verified response without a status becomes "Unknown", which neither revokes nor counts
        // as NotFound.
        var status = response.Status ?? "Unknown";

        if (isStale)
        {
            return new OnlineLayerResult
            {
                Status = "Stale",
                ReceivedAt = receivedAt,
                LastAttempt = lastAttempt,
                LastError = lastError
            };
        }

        var notFoundPersistent = false;
        // NotFound only takes effect once its first sighting is at least 14 days old. A missing or
        // unparsable first-seen time keeps it from ever being persistent.
        if (status.Equals("NotFound", StringComparison.OrdinalIgnoreCase)
            && DateTime.TryParse(settings.OnlineValidationNotFoundFirstSeenAtUtc,
                null, System.Globalization.DateTimeStyles.RoundtripKind, out var firstSeen))
        {
            notFoundPersistent = utcNow - firstSeen.ToUniversalTime() >= TimeSpan.FromDays(14);
        }

        return new OnlineLayerResult
        {
            Status = status,
            Applicable = true,
            Enforce = response.Enforce,
            Revoked = status.Equals("Revoked", StringComparison.OrdinalIgnoreCase),
            NotFoundPersistent = notFoundPersistent,
            ReceivedAt = receivedAt,
            LastAttempt = lastAttempt,
            LastError = lastError
        };
    }

    #endregion

    /// <summary>The evaluated online (<c>LSVR1</c>) verdict for a host.</summary>
    private readonly record struct OnlineLayerResult
    {
        public string Status { get; init; }
        public bool Applicable { get; init; }
        public bool Enforce { get; init; }
        public bool Revoked { get; init; }
        public bool NotFoundPersistent { get; init; }
        public DateTime? ReceivedAt { get; init; }
        public DateTime? LastAttempt { get; init; }
        public string LastError { get; init; }
        /// <summary>
        /// Observation means the verdict applies but the service did not ask for enforcement, so it
        /// is shown and never acted on.
        /// </summary>
        public bool IsObservation => Applicable && !Enforce;
    }
}
