using Nop.Core.Domain.Orders;
using Nop.Plugin.Misc.SalesCommissions.Domain;

namespace Nop.Plugin.Misc.SalesCommissions.Services;

/// <summary>
/// Determines which salesperson earns on an order and provisions earners.
/// </summary>
public interface IOrderAttributionResolver
{
    /// <summary>
    /// Resolves the earning salesperson for an order and how it was determined.
    /// </summary>
    Task<(Salesperson Salesperson, AttributionSource Source)> ResolveAsync(Order order);

    /// <summary>
    /// Provisions (or reactivates) an earner's salesperson profile. Does not check the requester's
    /// permission — callers do.
    /// </summary>
    Task<Salesperson> EnsureEarnerAsync(int customerId, int storeId);
}
