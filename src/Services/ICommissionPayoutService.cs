using Nop.Core;
using Nop.Plugin.Misc.SalesCommissions.Domain;

namespace Nop.Plugin.Misc.SalesCommissions.Services;

/// <summary>
/// Reads and manages payout records.
/// </summary>
public interface ICommissionPayoutService
{
    /// <summary>
    /// Gets a payout record by identifier, or null.
    /// </summary>
    Task<CommissionPayout> GetPayoutByIdAsync(int payoutId);

    /// <summary>
    /// Gets a filtered page of payout records.
    /// </summary>
    Task<IPagedList<CommissionPayout>> GetAllPayoutsAsync(int salespersonId = 0, int storeId = 0,
        PayoutStatus? status = null, int pageIndex = 0, int pageSize = int.MaxValue);

    /// <summary>
    /// Previews a payout for the salesperson and period.
    /// </summary>
    Task<PayoutPreview> PreviewAsync(int salespersonId, int storeId, DateTime periodStartUtc, DateTime periodEndUtc);

    /// <summary>
    /// Creates a Draft payout for the salesperson and period.
    /// </summary>
    Task<CommissionPayout> CreateDraftAsync(int salespersonId, int storeId, DateTime periodStartUtc,
        DateTime periodEndUtc, int createdByCustomerId);

    /// <summary>
    /// Marks a payout Paid with the given reference. Returns false when that is not possible.
    /// </summary>
    Task<bool> MarkPaidAsync(CommissionPayout payout, string reference);

    /// <summary>
    /// Voids a payout. Returns false when that is not possible.
    /// </summary>
    Task<bool> VoidAsync(CommissionPayout payout);
}
