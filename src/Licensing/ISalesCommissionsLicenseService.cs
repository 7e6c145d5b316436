namespace Nop.Plugin.Misc.SalesCommissions.Licensing;

/// <summary>
/// Resolves the cached license status and answers gate queries used by the services, controllers and
/// publish components.
/// </summary>
public interface ISalesCommissionsLicenseService
{
    /// <summary>
    /// Returns the license status, using the cache when it is warm.
    /// </summary>
    Task<SalesCommissionsLicenseStatus> GetStatusAsync();

    /// <summary>
    /// True when activating another sales person profile in the store is blocked: licensed stores never
    /// are; trial stores are capped at a few active profiles.
    /// </summary>
    Task<bool> IsSalespersonActivationLockedAsync(int storeId);

    /// <summary>
    /// True when trial output must carry the watermark or disclaimer.
    /// </summary>
    Task<bool> IsTrialWatermarkRequiredAsync(int storeId);

    /// <summary>
    /// Trial usage for the store: active salespeople and the trial limit.
    /// </summary>
    Task<(int ActiveSalespeople, int Limit)> GetTrialUsageAsync(int storeId);

    /// <summary>
    /// Drops the cached status so the next read re-resolves it.
    /// </summary>
    void InvalidateCache();
}
