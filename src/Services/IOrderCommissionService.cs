using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Plugin.Misc.SalesCommissions.Domain;

namespace Nop.Plugin.Misc.SalesCommissions.Services;

/// <summary>
/// Manages the commission ledger: attribution, accrual, reversal, recomputation and re-attribution.
/// </summary>
public interface IOrderCommissionService
{
    /// <summary>
    /// Gets a commission ledger entry by identifier, or null.
    /// </summary>
    Task<OrderCommission> GetByIdAsync(int orderCommissionId);

    /// <summary>
    /// Gets all ledger entries for an order.
    /// </summary>
    Task<IList<OrderCommission>> GetByOrderIdAsync(int orderId);

    /// <summary>
    /// Gets the order's current ledger entry, or null when unattributed.
    /// </summary>
    Task<OrderCommission> GetCurrentForOrderAsync(int orderId);

    /// <summary>
    /// Gets the per-product lines of a ledger entry.
    /// </summary>
    Task<IList<OrderCommissionLine>> GetLinesAsync(int orderCommissionId);

    /// <summary>
    /// Gets a filtered page of ledger entries, optionally scoped to the entries of one payout.
    /// </summary>
    Task<IPagedList<OrderCommission>> SearchAsync(int salespersonId = 0, int storeId = 0,
        CommissionStatus? status = null, DateTime? createdFromUtc = null, DateTime? createdToUtc = null,
        int? payoutId = null, int pageIndex = 0, int pageSize = int.MaxValue);

    /// <summary>
    /// Totals over the same filter set as <see cref="SearchAsync"/>.
    /// </summary>
    Task<CommissionTotals> GetTotalsAsync(int salespersonId = 0, int storeId = 0,
        CommissionStatus? status = null, DateTime? createdFromUtc = null, DateTime? createdToUtc = null);

    /// <summary>
    /// Attributes the order to the salesperson.
    /// </summary>
    Task AttributeAsync(Order order, Salesperson salesperson, AttributionSource source);

    /// <summary>
    /// Accrues commission on the order for the salesperson.
    /// </summary>
    Task AccrueAsync(Order order, Salesperson salesperson, AttributionSource source);

    /// <summary>
    /// Reassigns the order's earner. Returns false when the reassignment cannot be made.
    /// </summary>
    Task<bool> ReassignAsync(Order order, Salesperson newSalesperson, bool alreadyTriggered);

    /// <summary>
    /// Recomputes the order's commission. Returns false when there is nothing to recompute.
    /// </summary>
    Task<bool> RecomputeAsync(Order order);

    /// <summary>
    /// Reverses the order's commission up to a cumulative ratio.
    /// </summary>
    Task ReverseToRatioAsync(Order order, decimal targetRatio,
        CommissionReversalReason reason, decimal refundedAmount = 0m);

    /// <summary>
    /// Updates a ledger entry.
    /// </summary>
    Task UpdateAsync(OrderCommission orderCommission);
}
