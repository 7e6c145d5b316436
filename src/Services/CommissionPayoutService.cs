using LinqToDB;
using Nop.Core;
using Nop.Data;
using Nop.Plugin.Misc.SalesCommissions.Domain;

namespace Nop.Plugin.Misc.SalesCommissions.Services;

/// <summary>
/// Represents the settlement package the payout page shows before a payout is created
/// </summary>
public class PayoutPreview
{
    /// <summary>
    /// Gets or sets the accrued rows eligible for settlement, ordered by accrual date ascending
    /// </summary>
    public IList<OrderCommission> Commissions { get; set; } = new List<OrderCommission>();

    /// <summary>
    /// Gets or sets the net total of the eligible rows
    /// </summary>
    public decimal CommissionsNet { get; set; }

    /// <summary>
    /// Gets or sets the unsettled reversal debt of rows that were already paid out
    /// </summary>
    public decimal PendingAdjustments { get; set; }

    /// <summary>
    /// Gets the net total less pending adjustments, never below zero
    /// </summary>
    public decimal SuggestedTotal => Math.Max(0, CommissionsNet - PendingAdjustments);
}

/// <summary>
/// Creates, pays and voids commission payouts: accrued commissions join a draft; mark-paid settles the linked
/// rows and absorbs pending reversal debt from the total; void returns the rows to the pool.
/// </summary>
public class CommissionPayoutService : ICommissionPayoutService
{
    #region Fields

    private readonly IRepository<CommissionPayout> _payoutRepository;
    private readonly IRepository<OrderCommission> _orderCommissionRepository;

    #endregion

    #region Ctor

    public CommissionPayoutService(IRepository<CommissionPayout> payoutRepository,
        IRepository<OrderCommission> orderCommissionRepository)
    {
        _payoutRepository = payoutRepository;
        _orderCommissionRepository = orderCommissionRepository;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Gets a payout by identifier, or null
    /// </summary>
    /// <param name="payoutId">The identifier of the payout</param>
    /// <returns>A task that represents the asynchronous operation containing the payout or null</returns>
    public virtual async Task<CommissionPayout> GetPayoutByIdAsync(int payoutId)
    {
        if (payoutId <= 0)
            return null;

        return await _payoutRepository.GetByIdAsync(payoutId);
    }

    /// <summary>
    /// Gets payouts filtered by salesperson, store and status
    /// </summary>
    /// <param name="salespersonId">The identifier of the salesperson; 0 to load all</param>
    /// <param name="storeId">The identifier of the store; 0 to load all</param>
    /// <param name="status">The status filter; null to load all</param>
    /// <param name="pageIndex">The page index</param>
    /// <param name="pageSize">The page size</param>
    /// <returns>A task that represents the asynchronous operation containing the payouts</returns>
    public virtual async Task<IPagedList<CommissionPayout>> GetAllPayoutsAsync(int salespersonId = 0, int storeId = 0,
        PayoutStatus? status = null, int pageIndex = 0, int pageSize = int.MaxValue)
    {
        // A null status maps to 0, which the filter below treats as "no status filter".
        var statusId = status.HasValue ? (int)status.Value : 0;

        return await _payoutRepository.GetAllPagedAsync(query =>
        {
            if (salespersonId > 0)
                query = query.Where(p => p.SalespersonId == salespersonId);

            if (storeId > 0)
                query = query.Where(p => p.StoreId == storeId);

            // Only a positive status id narrows the query, so a status whose value is 0 can never
            // be filtered for.
            if (statusId > 0)
                query = query.Where(p => p.StatusId == statusId);

            // Newest payouts come first so paging walks back in time.
            return query.OrderByDescending(p => p.CreatedOnUtc);
        }, pageIndex, pageSize);
    }

    /// <summary>
    /// Builds the settlement package for a salesperson and period: the settleable rows and the pending reversal debt
    /// </summary>
    public virtual async Task<PayoutPreview> PreviewAsync(int salespersonId, int storeId,
        DateTime periodStartUtc, DateTime periodEndUtc)
    {
        // Settleable rows are those accrued within the period and not yet linked to a payout;
        // reversal debt is not bounded by the period.
        var commissions = await GetSettleableCommissionsAsync(salespersonId, storeId, periodStartUtc, periodEndUtc);
        // Pending debt is not period-bound; it covers every paid-out row of the salesperson with
        // an unsettled reversal balance.
        var adjustmentRows = await GetPendingAdjustmentRowsAsync(salespersonId, storeId);

        return new PayoutPreview
        {
            Commissions = commissions,
            CommissionsNet = commissions.Sum(c => c.NetAmount),
            PendingAdjustments = adjustmentRows.Sum(c => c.ReversedAmount - c.ReversedAmountSettled)
        };
    }

    /// <summary>
    /// Creates a draft payout for a salesperson over a period with every settleable commission linked to it
    /// </summary>
    public virtual async Task<CommissionPayout> CreateDraftAsync(int salespersonId, int storeId,
        DateTime periodStartUtc, DateTime periodEndUtc, int createdByCustomerId)
    {
        var preview = await PreviewAsync(salespersonId, storeId, periodStartUtc, periodEndUtc);
        // No settleable rows means no draft; debt alone never creates a payout.
        if (preview.Commissions.Count == 0)
            return null;

        var payout = new CommissionPayout
        {
            SalespersonId = salespersonId,
            StoreId = storeId,
            PeriodStartUtc = periodStartUtc,
            PeriodEndUtc = periodEndUtc,
            TotalAmount = preview.SuggestedTotal,
            Status = PayoutStatus.Draft,
            CreatedByCustomerId = createdByCustomerId,
            CreatedOnUtc = DateTime.UtcNow
        };
        // The insert must come first so the payout has an Id to link the rows to.
        await _payoutRepository.InsertAsync(payout);

        foreach (var commission in preview.Commissions)
        {
            // Linking the row removes it from later previews, because settleable rows require a
            // null PayoutId.
            commission.PayoutId = payout.Id;
            commission.UpdatedOnUtc = DateTime.UtcNow;
            await _orderCommissionRepository.UpdateAsync(commission);
        }

        return payout;
    }

    /// <summary>
    /// Marks a payout paid, absorbing pending reversal debt from the paid total
    /// </summary>
    /// <param name="payout">The payout to mark paid</param>
    /// <param name="reference">The external payment reference, for example a wire confirmation</param>
    /// <returns>A task that represents the asynchronous operation containing whether the payout was marked paid</returns>
    public virtual async Task<bool> MarkPaidAsync(CommissionPayout payout, string reference)
    {
        ArgumentNullException.ThrowIfNull(payout);

        // Only drafts can be paid; a second call on a paid or void payout returns false and
        // changes nothing.
        if (payout.Status != PayoutStatus.Draft)
            return false;

        // Pay against the live net of the linked rows, not the draft's stored TotalAmount: a refund can land
        // on a linked row while the draft awaits approval.
        var payoutCommissions = await _orderCommissionRepository.GetAllAsync(query =>
            query.Where(c => c.PayoutId == payout.Id));
        // The total starts from the net of the linked rows and the absorption step below only
        // reduces it.
        var total = 0m;
        foreach (var payoutCommission in payoutCommissions)
            total += payoutCommission.NetAmount;

        foreach (var commission in payoutCommissions)
        {
            commission.Status = CommissionStatus.PaidOut;
            // A reversal already on a row at payment time is covered by its lower net, so it is
            // marked settled rather than left as debt for later payouts.
            commission.ReversedAmountSettled = commission.ReversedAmount;
            commission.UpdatedOnUtc = DateTime.UtcNow;
            await _orderCommissionRepository.UpdateAsync(commission);
        }

        // Each pending adjustment row settles its unsettled reversal balance against the remaining total
        // (oldest first). Debt the total could not absorb stays pending for the next payout.
        var pendingDebt = await GetPendingAdjustmentRowsAsync(payout.SalespersonId, payout.StoreId);
        // Rows arrive ordered by Id, so the oldest debt is absorbed first.
        foreach (var row in pendingDebt)
        {
            var pendingAmount = row.ReversedAmount - row.ReversedAmountSettled;
            // The query already excludes settled rows; this guard also covers a row with a balance
            // at or below zero.
            if (pendingAmount <= 0)
                continue;

            // Example: pending 50 and remaining total 30 absorb 30, leave 20 pending and bring the
            // total to 0.
            var absorbed = Math.Min(pendingAmount, total);
            // Once the total is used up, the rest of the debt stays pending for the next payout.
            if (absorbed <= 0)
                continue;

            row.ReversedAmountSettled += absorbed;
            row.UpdatedOnUtc = DateTime.UtcNow;
            await _orderCommissionRepository.UpdateAsync(row);

            // The total never drops below zero here because the absorbed amount is capped at it.
            total -= absorbed;
        }

        // The floor still matters when the linked net itself is negative, which the absorption
        // step does not lift.
        payout.TotalAmount = Math.Max(0, total);
        payout.Status = PayoutStatus.Paid;
        payout.Reference = reference;
        payout.PaidOnUtc = DateTime.UtcNow;
        await _payoutRepository.UpdateAsync(payout);

        return true;
    }

    /// <summary>
    /// Voids a draft payout and returns its commissions to the pool
    /// </summary>
    /// <param name="payout">The draft payout to void</param>
    /// <returns>A task that represents the asynchronous operation containing whether the payout was voided</returns>
    public virtual async Task<bool> VoidAsync(CommissionPayout payout)
    {
        ArgumentNullException.ThrowIfNull(payout);

        // Paid payouts cannot be voided, since their rows are settled and debt has been absorbed.
        if (payout.Status != PayoutStatus.Draft)
            return false;

        var linkedCommissions = await _orderCommissionRepository.GetAllAsync(query =>
            query.Where(c => c.PayoutId == payout.Id));

        foreach (var commission in linkedCommissions)
        {
            // Clearing the link returns the row to the pool; its status is untouched, so it is
            // settleable again in a later period.
            commission.PayoutId = null;
            commission.UpdatedOnUtc = DateTime.UtcNow;
            await _orderCommissionRepository.UpdateAsync(commission);
        }

        // Void only changes the status; the payout record and its stored total remain.
        payout.Status = PayoutStatus.Void;
        await _payoutRepository.UpdateAsync(payout);

        return true;
    }

    /// <summary>
    /// Gets the unpaid accrued or partially reversed rows of a salesperson accrued within the period,
    /// ordered by accrual date ascending
    /// </summary>
    private async Task<IList<OrderCommission>> GetSettleableCommissionsAsync(int salespersonId,
        int storeId, DateTime periodStartUtc, DateTime periodEndUtc)
    {
        var accruedId = (int)CommissionStatus.Accrued;
        var partialId = (int)CommissionStatus.PartiallyReversed;

        return await _orderCommissionRepository.GetAllAsync(query =>
        {
            // The period bounds are inclusive on both ends, and rows with no accrual date are
            // never settleable.
            query = query.Where(entry => entry.SalespersonId == salespersonId &&
                entry.PayoutId == null &&
                (entry.StatusId == accruedId || entry.StatusId == partialId) &&
                entry.AccruedOnUtc != null && entry.AccruedOnUtc >= periodStartUtc && entry.AccruedOnUtc <= periodEndUtc);

            // Store 0 means every store of the salesperson.
            if (storeId > 0)
                query = query.Where(entry => entry.StoreId == storeId);

            return query
                .OrderBy(entry => entry.AccruedOnUtc);
        });
    }

    /// <summary>
    /// Gets paid-out rows of a salesperson that still carry unsettled reversal debt
    /// </summary>
    private async Task<IList<OrderCommission>> GetPendingAdjustmentRowsAsync(int salespersonId, int storeId)
    {
        var paidOutId = (int)CommissionStatus.PaidOut;

        return await _orderCommissionRepository.GetAllAsync(query =>
        {
            // Only paid-out rows carry debt; unpaid rows absorb reversals through their own lower
            // net amount.
            query = query.Where(entry => entry.SalespersonId == salespersonId &&
                entry.StatusId == paidOutId &&
                entry.ReversedAmount > entry.ReversedAmountSettled);

            if (storeId > 0)
                query = query.Where(entry => entry.StoreId == storeId);

            return query.OrderBy(entry => entry.Id);
        });
    }

    #endregion
}
