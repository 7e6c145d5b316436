using System.Globalization;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Localization;
using Nop.Data;
using Nop.Plugin.Misc.SalesCommissions.Domain;
using Nop.Services.Localization;
using Nop.Services.Stores;

namespace Nop.Plugin.Misc.SalesCommissions.Services;

/// <summary>
/// Implementation of <see cref="IOrderCommissionService"/>.
/// </summary>
public class OrderCommissionService : IOrderCommissionService
{
    #region Fields

    private readonly ICommissionCalculationService _calculationService;
    private readonly ILanguageService _languageService;
    private readonly ILocalizationService _localizationService;
    private readonly IRepository<OrderCommission> _orderCommissionRepository;
    private readonly IRepository<OrderCommissionLine> _orderCommissionLineRepository;
    private readonly IRepository<Salesperson> _salespersonRepository;
    private readonly IStoreService _storeService;

    #endregion

    #region Ctor

    public OrderCommissionService(ICommissionCalculationService calculationService,
        ILanguageService languageService,
        ILocalizationService localizationService,
        IRepository<OrderCommission> orderCommissionRepository,
        IRepository<OrderCommissionLine> orderCommissionLineRepository,
        IRepository<Salesperson> salespersonRepository,
        IStoreService storeService)
    {
        _calculationService = calculationService;
        _languageService = languageService;
        _localizationService = localizationService;
        _orderCommissionRepository = orderCommissionRepository;
        _orderCommissionLineRepository = orderCommissionLineRepository;
        _salespersonRepository = salespersonRepository;
        _storeService = storeService;
    }

    #endregion

    #region Per-order concurrency guard

    // The lifecycle methods below are read-then-write sequences over an order's commission row.
    // Striping by order id keeps concurrent orders out of each other's way while serialising what would
    // otherwise race on the same order.
    private static readonly SemaphoreSlim[] _orderLocks = Enumerable.Range(0, 64)
        .Select(_ => new SemaphoreSlim(1, 1))
        .ToArray();

    /// <summary>
    /// Clearing the sign bit keeps the index in 0..63, even for negative ids. For example, order
    /// 130 maps to stripe 2, and so does order 194. Two orders sharing a stripe simply wait on each
    /// other.
    /// </summary>
    private static SemaphoreSlim LockFor(int orderId) => _orderLocks[(orderId & int.MaxValue) % _orderLocks.Length];

    #endregion

    #region Notes

    /// <summary>Append a timestamped line to the row's operator trail (capped at the column width).</summary>
    private static void AppendNote(OrderCommission commission, string note)
    {
        // Minute precision in UTC with a literal Z suffix, so notes written from different servers
        // sort and read the same way.
        var line = $"{DateTime.UtcNow:yyyy-MM-dd HH:mm}Z {note}";
        var combined = string.IsNullOrEmpty(commission.Notes) ? line : commission.Notes + "\n" + line;
        // Whole lines are dropped oldest first until the trail fits in 1000 characters, so the
        // most recent entries always survive.
        while (combined.Length > 1000)
        {
            var cut = combined.IndexOf('\n');
            // No newline is left, so the remaining text is a single line longer than 1000
            // characters. Only its last 1000 characters are kept, which means the start of that
            // note is lost.
            if (cut < 0)
            {
                // Keeps the tail: a 1200 character line is cut to characters 200 to 1199.
                combined = combined[(combined.Length - 1000)..];
                break;
            }

            combined = combined[(cut + 1)..];
        }

        commission.Notes = combined;
    }

    /// <summary>
    /// The language the audit notes for an order are written in, resolved from the order's store.
    /// </summary>
    private async Task<Language> GetNoteLanguageAsync(int storeId)
        => await OperatorLanguageResolver.ResolveAsync(_languageService, _storeService, storeId);

    /// <summary>
    /// Resolve a language row to the culture to format its money figures in; falls back to the invariant
    /// culture when the language has no culture or an unknown one.
    /// </summary>
    private static CultureInfo NoteCulture(Language language)
    {
        // A null language is possible because callers pass the resolver's result straight through,
        // guarding it only with ?. for the id.
        if (language is null || string.IsNullOrEmpty(language.LanguageCulture))
        {
            return CultureInfo.InvariantCulture;
        }

        // GetCultureInfo throws on names the runtime does not know, so a bad culture string in a
        // language row cannot stop a reversal from being recorded.
        try
        {
            return CultureInfo.GetCultureInfo(language.LanguageCulture);
        }
        catch (CultureNotFoundException)
        {
            return CultureInfo.InvariantCulture;
        }
    }

    #endregion

    #region Helpers

    /// <summary>Replace the per-line breakdown for a header with a freshly computed set.</summary>
    private async Task ReplaceLinesAsync(OrderCommission commission, CommissionComputation computation)
    {
        // Every existing line for the header is deleted before the new set is inserted, so a
        // recompute never leaves stale items next to fresh ones. An empty computation leaves the
        // header with no lines.
        var existing = await _orderCommissionLineRepository.GetAllAsync(query => query
            .Where(l => l.OrderCommissionId == commission.Id));

        if (existing.Count > 0)
        {
            await _orderCommissionLineRepository.DeleteAsync(existing);
        }

        foreach (var line in computation.Lines)
        {
            await _orderCommissionLineRepository.InsertAsync(new OrderCommissionLine
            {
                OrderCommissionId = commission.Id,
                OrderItemId = line.OrderItemId,
                ProductId = line.ProductId,
                LineBase = line.LineBase,
                PercentApplied = line.PercentApplied,
                RateSource = line.RateSource,
                LineCommission = line.LineCommission
            });
        }
    }

    /// <summary>Stamp an accrual computation onto a header and persist it along with its lines.</summary>
    private async Task ApplyAccrualAsync(OrderCommission commission, CommissionComputation computation)
    {
        // The header is written before the lines are replaced. A new header gets its Id on insert,
        // and the lines need that Id as their foreign key.
        commission.CommissionableBase = computation.CommissionableBase;
        commission.Amount = computation.Amount;
        commission.CommissionPercentEffective = computation.EffectivePercent;
        // Status is forced to Accrued here, which also wipes any partial reversal state.
        // RecomputeAsync depends on this and puts that state back afterwards.
        commission.Status = CommissionStatus.Accrued;
        // AccruedOnUtc is restamped on every accrual, including recomputes and re-accruals after
        // reassignment.
        commission.AccruedOnUtc = DateTime.UtcNow;
        commission.UpdatedOnUtc = DateTime.UtcNow;

        await _orderCommissionRepository.UpdateAsync(commission);
        await ReplaceLinesAsync(commission, computation);
    }

    #endregion

    #region Order commissions

    /// <summary>Gets an order commission by the specified identifier.</summary>
    /// <param name="orderCommissionId">The order commission identifier.</param>
    /// <returns>A task that represents the asynchronous operation. The task result is the order commission.</returns>
    public virtual async Task<OrderCommission> GetByIdAsync(int orderCommissionId)
    {
        // Non-positive ids return null without a database round trip.
        if (orderCommissionId <= 0)
            return null;

        return await _orderCommissionRepository.GetByIdAsync(orderCommissionId);
    }

    #endregion

    #region Commissions

    /// <summary>Gets all commission headers for an order, newest first.</summary>
    /// <param name="orderId">The order identifier.</param>
    /// <returns>A task that represents the asynchronous operation. The task result is the commission headers.</returns>
    public virtual async Task<IList<OrderCommission>> GetByOrderIdAsync(int orderId)
    {
        return await _orderCommissionRepository.GetAllAsync(query => query
            .Where(c => c.OrderId == orderId)
            .OrderByDescending(c => c.Id));
    }

    /// <summary>Gets the current (most recent) commission header for an order.</summary>
    /// <param name="orderId">The order identifier.</param>
    /// <returns>A task that represents the asynchronous operation. The task result is the current commission header.</returns>
    public virtual async Task<OrderCommission> GetCurrentForOrderAsync(int orderId)
    {
        var commissions = await GetByOrderIdAsync(orderId);

        // The newest row wins.
        return commissions.FirstOrDefault();
    }

    /// <summary>Gets the line breakdown for an order commission.</summary>
    /// <param name="orderCommissionId">The order commission identifier.</param>
    /// <returns>A task that represents the asynchronous operation. The task result is the commission lines.</returns>
    public virtual async Task<IList<OrderCommissionLine>> GetLinesAsync(int orderCommissionId)
    {
        return await _orderCommissionLineRepository.GetAllAsync(query => query
            .Where(l => l.OrderCommissionId == orderCommissionId)
            .OrderBy(l => l.Id));
    }

    /// <summary>Searches commission headers, newest first.</summary>
    /// <remarks>
    /// Status is filtered by its ordinal; a non-positive ordinal means "no status filter".
    /// </remarks>
    /// <param name="salespersonId">Optional salesperson filter; zero or below ignores it.</param>
    /// <param name="storeId">Optional store filter; zero or below ignores it.</param>
    /// <param name="status">Optional commission status filter; null ignores it.</param>
    /// <param name="createdFromUtc">Inclusive lower bound on creation time (UTC), or null.</param>
    /// <param name="createdToUtc">Inclusive upper bound on creation time (UTC), or null.</param>
    /// <param name="payoutId">Optional payout filter; zero matches unbatched rows (PayoutId is null), null ignores it.</param>
    /// <param name="pageIndex">Zero-based page index.</param>
    /// <param name="pageSize">Page size.</param>
    /// <returns>A task that represents the asynchronous operation. The task result is a page of order commissions.</returns>
    public virtual async Task<IPagedList<OrderCommission>> SearchAsync(int salespersonId = 0, int storeId = 0,
        CommissionStatus? status = null, DateTime? createdFromUtc = null, DateTime? createdToUtc = null,
        int? payoutId = null, int pageIndex = 0, int pageSize = int.MaxValue)
    {
        // Zero stands for "no filter", so a status whose ordinal is zero or below could never be
        // filtered on.
        var statusId = status.HasValue ? (int)status.Value : 0;

        return await _orderCommissionRepository.GetAllPagedAsync(query =>
        {
            if (salespersonId > 0)
                query = query.Where(c => c.SalespersonId == salespersonId);

            if (storeId > 0)
                query = query.Where(c => c.StoreId == storeId);

            if (statusId > 0)
                query = query.Where(c => c.StatusId == statusId);

            if (createdFromUtc.HasValue)
                query = query.Where(c => c.CreatedOnUtc >= createdFromUtc.Value);

            if (createdToUtc.HasValue)
                query = query.Where(c => c.CreatedOnUtc <= createdToUtc.Value);

            // Null skips the payout filter entirely, zero selects rows not yet batched, and a
            // positive value selects one payout.
            if (payoutId.HasValue)
                query = payoutId.Value == 0
                    ? query.Where(c => c.PayoutId == null)
                    : query.Where(c => c.PayoutId == payoutId.Value);

            // Id breaks ties between rows created in the same instant, which keeps paging stable.
            return query
                .OrderByDescending(c => c.CreatedOnUtc)
                .ThenByDescending(c => c.Id);
        }, pageIndex, pageSize);
    }

    /// <summary>Computes summary totals over the headers matching the search filters.</summary>
    /// <remarks>
    /// Payable is the commission a salesperson stands to collect, i.e. commission that has not been
    /// reversed back and is not already part of a payout.
    /// </remarks>
    /// <param name="salespersonId">Optional salesperson filter; zero or below ignores it.</param>
    /// <param name="storeId">Optional store filter; zero or below ignores it.</param>
    /// <param name="status">Optional commission status filter; null ignores it.</param>
    /// <param name="createdFromUtc">Inclusive lower bound on creation time (UTC), or null.</param>
    /// <param name="createdToUtc">Inclusive upper bound on creation time (UTC), or null.</param>
    /// <returns>A task that represents the asynchronous operation. The task result is the totals.</returns>
    public virtual async Task<CommissionTotals> GetTotalsAsync(int salespersonId = 0, int storeId = 0,
        CommissionStatus? status = null, DateTime? createdFromUtc = null, DateTime? createdToUtc = null)
    {
        // Walk every match rather than aggregate in SQL.
        var page = await SearchAsync(salespersonId, storeId, status, createdFromUtc, createdToUtc,
            pageIndex: 0, pageSize: int.MaxValue);

        // All buckets start at zero, so an empty search returns all-zero totals.
        var totals = new CommissionTotals();

        foreach (var commission in page)
        {
            // Pending rows carried no commission, so they cannot move a sum and are skipped outright.
            if (commission.Status == CommissionStatus.Pending)
            {
                continue;
            }

            // Accrued, Reversed and Net cover every non-pending status, including Reversed rows,
            // so reversed rows still count toward the gross figures.
            totals.Accrued += commission.Amount;
            totals.Reversed += commission.ReversedAmount;
            totals.Net += commission.NetAmount;

            if (commission.Status == CommissionStatus.PaidOut)
            {
                // A paid out row goes to PaidOut and never to Payable, even when PayoutId is null.
                totals.PaidOut += commission.NetAmount;

                // A reversal recorded after a payout leaves the row PaidOut. ReversedAmountSettled is the
                // slice already deducted from a payout; the rest still has to be charged against what is owed.
                totals.PendingAdjustments += Math.Max(0m, commission.ReversedAmount - commission.ReversedAmountSettled);

                continue;
            }

            // A fully Reversed row adds nothing to Payable. An accrued row already assigned to a
            // payout is counted only once that payout marks it PaidOut.
            if (commission.Status is CommissionStatus.Accrued or CommissionStatus.PartiallyReversed
                && commission.PayoutId is null)
            {
                totals.Payable += commission.NetAmount;
            }
        }

        return totals;
    }

    /// <summary>
    /// Attribute an order to a salesperson without computing any commission.
    /// </summary>
    /// <remarks>
    /// Does nothing if the order already has a non-reversed row, so it can be called optimistically on
    /// every attributed order without double counting.
    /// </remarks>
    /// <param name="order">The order being attributed.</param>
    /// <param name="salesperson">The salesperson to attribute it to.</param>
    /// <param name="source">How the tie was established.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    public virtual async Task AttributeAsync(Order order, Salesperson salesperson, AttributionSource source)
    {
        ArgumentNullException.ThrowIfNull(order);
        ArgumentNullException.ThrowIfNull(salesperson);

        // The lock is taken before the current row is read, so two concurrent calls for the same
        // order cannot both see "no row" and insert twice. The stripes are static, so this only
        // serialises calls within one process.
        var gate = LockFor(order.Id);
        await gate.WaitAsync();
        try
        {
            var existing = await GetCurrentForOrderAsync(order.Id);
            // A Reversed current row counts as free, which lets the order be attributed again
            // after a full reversal. The new row becomes the current one because its Id is higher.
            if (existing is not null && existing.Status != CommissionStatus.Reversed)
            {
                return;
            }

            // The row starts Pending with zero amounts. GetTotalsAsync skips it until AccrueAsync
            // or ReassignAsync accrues it.
            await _orderCommissionRepository.InsertAsync(new OrderCommission
            {
                OrderId = order.Id,
                StoreId = order.StoreId,
                SalespersonId = salesperson.Id,
                Status = CommissionStatus.Pending,
                AttributionSource = source,
                CreatedOnUtc = DateTime.UtcNow,
                UpdatedOnUtc = DateTime.UtcNow
            });
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>Create or reuse the pending commission for an order and accrue it.</summary>
    /// <remarks>
    /// If the current row already belongs to the same salesperson and is no longer Pending, the method is
    /// a no-op, so it is safe to call repeatedly for the same order. A PaidOut or PartiallyReversed row is
    /// left as it is for any salesperson.
    /// </remarks>
    /// <param name="order">The order being accrued.</param>
    /// <param name="salesperson">The salesperson to accrue against.</param>
    /// <param name="source">How the tie was established.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    public virtual async Task AccrueAsync(Order order, Salesperson salesperson, AttributionSource source)
    {
        ArgumentNullException.ThrowIfNull(order);
        ArgumentNullException.ThrowIfNull(salesperson);

        var gate = LockFor(order.Id);
        await gate.WaitAsync();
        try
        {
            var current = await GetCurrentForOrderAsync(order.Id);

            // Already accrued for this salesperson, or settled by a payout or a partial reversal.
            // Later triggers just re-enter here; the recompute/refund flow handles amount changes.
            if (current is not null
                && (current.SalespersonId == salesperson.Id && current.Status != CommissionStatus.Pending
                    || current.Status is CommissionStatus.PaidOut or CommissionStatus.PartiallyReversed))
            {
                return;
            }

            // Either no row yet, or the current row is Reversed -> start a fresh Pending row.
            if (current is null || current.Status == CommissionStatus.Reversed)
            {
                // A new row is appended instead of reusing the Reversed one, so the reversed row
                // keeps its amounts and note trail.
                current = new OrderCommission
                {
                    OrderId = order.Id,
                    StoreId = order.StoreId,
                    SalespersonId = salesperson.Id,
                    Status = CommissionStatus.Pending,
                    AttributionSource = source,
                    CreatedOnUtc = DateTime.UtcNow,
                    UpdatedOnUtc = DateTime.UtcNow
                };
                // The insert has to run first so the row has an Id before ApplyAccrualAsync writes
                // lines against it.
                await _orderCommissionRepository.InsertAsync(current);
            }
            else if (current.SalespersonId != salesperson.Id)
            {
                // Row from a different salesperson: re-attribute it before ApplyAccrualAsync so a single
                // update is enough.
                current.SalespersonId = salesperson.Id;
                current.AttributionSource = source;
            }

            // The computation runs inside the lock, so the figures written match the order as it
            // was read under that lock.
            var computation = await _calculationService.ComputeAsync(order, salesperson);

            await ApplyAccrualAsync(current, computation);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>Move the current commission for an order to a new salesperson per operator request.</summary>
    /// <remarks>
    /// Behaviours, in order:
    /// <list type="number">
    /// <item>The current row already belongs to the target and is not reversed: no-op, returns <c>true</c>.</item>
    /// <item>The current row is <see cref="CommissionStatus.Pending"/>: edit it in place, rewriting the
    /// salesperson id and setting the attribution source to <see cref="AttributionSource.Manual"/>; if the
    /// trigger has already fired, accrue it for the new salesperson.</item>
    /// <item>The current row is <see cref="CommissionStatus.Accrued"/> or
    /// <see cref="CommissionStatus.PartiallyReversed"/>: fully reverse it for the current salesperson and
    /// append a new Pending row for the target with <see cref="AttributionSource.Manual"/>, then - if the
    /// trigger has already fired - accrue it for the target.</item>
    /// </list>
    /// Returns <c>false</c> without writing anything if the current row is already
    /// <see cref="CommissionStatus.PaidOut"/>.
    /// </remarks>
    /// <param name="order">The order whose attribution is being changed.</param>
    /// <param name="newSalesperson">The salesperson the commission should follow.</param>
    /// <param name="alreadyTriggered">
    /// True when the commission trigger has already fired for the order; false when the attribution is
    /// changed before that, in which case the new row stays Pending.
    /// </param>
    /// <returns>
    /// True when the caller may proceed with saving the attribution update; false when a payout has
    /// already locked the current row.
    /// </returns>
    public virtual async Task<bool> ReassignAsync(Order order, Salesperson newSalesperson, bool alreadyTriggered)
    {
        ArgumentNullException.ThrowIfNull(order);
        ArgumentNullException.ThrowIfNull(newSalesperson);

        var gate = LockFor(order.Id);
        await gate.WaitAsync();
        try
        {
        // The same current-row rule applies as in the other lifecycle methods: the highest Id
        // wins.
        var current = await GetCurrentForOrderAsync(order.Id);

        // No-op: the current row already belongs to the target. Leave it untouched so reruns of the
        // Edit form do not create redundant audit churn.
        if (current is not null
            && current.SalespersonId == newSalesperson.Id
            && current.Status != CommissionStatus.Reversed)
        {
            return true;
        }

        if (current is not null)
        {
            // Paid out: nothing may be changed here.
            if (current.Status == CommissionStatus.PaidOut)
            {
                // False with no write, so the caller must not save the attribution change either.
                return false;
            }

            if (current.Status is CommissionStatus.Accrued or CommissionStatus.PartiallyReversed)
            {
                // Fully reverse the previous salesperson before appending the new attribution, so the
                // same order is not counted for two salespeople.
                current.ReversedAmount = current.Amount;
                current.Status = CommissionStatus.Reversed;
                current.UpdatedOnUtc = DateTime.UtcNow;
                var noteLanguage = await GetNoteLanguageAsync(order.StoreId);
                var reversedNote = await _localizationService.GetResourceAsync(
                    "Plugins.Misc.SalesCommissions.Note.Reassigned",
                    noteLanguage?.Id ?? 0);
                // The resource text is expected to take the new salesperson id as {0}.
                AppendNote(current, string.Format(reversedNote, newSalesperson.Id));
                // The old row is saved Reversed before the replacement is inserted below. Once
                // that happens the replacement becomes current, and AttributeAsync and AccrueAsync
                // will no longer treat the old row as live.
                await _orderCommissionRepository.UpdateAsync(current);
            }
            else if (current.Status == CommissionStatus.Pending)
            {
                // In-place edit of the pending row: no accrual has been written yet, so changing the
                // salesperson on the existing row keeps a single row for the order.
                current.SalespersonId = newSalesperson.Id;
                current.AttributionSource = AttributionSource.Manual;
                current.UpdatedOnUtc = DateTime.UtcNow;
                await _orderCommissionRepository.UpdateAsync(current);

                // The salesperson change is already persisted at this point. Only the accrual
                // waits for the trigger.
                if (!alreadyTriggered)
                {
                    return true;
                }

                var editComputation = await _calculationService.ComputeAsync(order, newSalesperson);
                await ApplyAccrualAsync(current, editComputation);
                return true;
            }
        }

        // No row exists yet, or the current row is Reversed: start a fresh Manual attribution for the
        // new salesperson.
        var replacement = new OrderCommission
        {
            OrderId = order.Id,
            StoreId = order.StoreId,
            SalespersonId = newSalesperson.Id,
            Status = CommissionStatus.Pending,
            AttributionSource = AttributionSource.Manual,
            CreatedOnUtc = DateTime.UtcNow,
            UpdatedOnUtc = DateTime.UtcNow
        };
        await _orderCommissionRepository.InsertAsync(replacement);

        // Without the trigger the new row stays Pending. A later AccrueAsync call for the same
        // salesperson will then accrue it.
        if (alreadyTriggered)
        {
            var computation = await _calculationService.ComputeAsync(order, newSalesperson);
            await ApplyAccrualAsync(replacement, computation);
        }

        return true;
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>Recompute the current commission after order changes.</summary>
    /// <remarks>
    /// No-op unless the current row is <see cref="CommissionStatus.Accrued"/> or
    /// <see cref="CommissionStatus.PartiallyReversed"/>. The amount and lines are recomputed and the
    /// previously reversed share is carried over proportionally.
    /// </remarks>
    /// <param name="order">The order whose commission should be recomputed.</param>
    /// <returns>
    /// True if a row was refreshed; false if there was no current row or it was not in a recomputable status.
    /// </returns>
    public virtual async Task<bool> RecomputeAsync(Order order)
    {
        ArgumentNullException.ThrowIfNull(order);

        var gate = LockFor(order.Id);
        await gate.WaitAsync();
        try
        {
        var current = await GetCurrentForOrderAsync(order.Id);
        if (current is null || current.Status is not (CommissionStatus.Accrued or CommissionStatus.PartiallyReversed))
        {
            return false;
        }

        // Capture the previous ratio so we can restore the partially-reversed state proportionally.
        var reversedRatio = current.Amount > 0
            ? current.ReversedAmount / current.Amount
            : 0m;

        // A salesperson row that no longer exists is replaced by a stub carrying only the id, so
        // the recompute still runs and rates come from whatever ComputeAsync does with that stub.
        var salesperson = await _salespersonRepository.GetByIdAsync(current.SalespersonId)
            ?? new Salesperson { Id = current.SalespersonId };

        var computation = await _calculationService.ComputeAsync(order, salesperson);
        // This write saves the row as Accrued with the new amount. The reversed share and final
        // status are restored just below and saved by the second update.
        await ApplyAccrualAsync(current, computation);

        current.ReversedAmount = current.Amount * reversedRatio;
        // A ratio of 1 yields Reversed. A zero new amount yields Accrued, because both checks need
        // a positive amount.
        current.Status = current.ReversedAmount >= current.Amount && current.Amount > 0
            ? CommissionStatus.Reversed
            : current.ReversedAmount > 0
                ? CommissionStatus.PartiallyReversed
                : CommissionStatus.Accrued;

        var recomputeLanguage = await GetNoteLanguageAsync(order.StoreId);
        var recomputeNote = await _localizationService.GetResourceAsync(
            "Plugins.Misc.SalesCommissions.Note.Recomputed",
            recomputeLanguage?.Id ?? 0);
        AppendNote(current, recomputeNote);
        current.UpdatedOnUtc = DateTime.UtcNow;
        await _orderCommissionRepository.UpdateAsync(current);

        return true;
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Reverse <paramref name="targetRatio"/> of the current commission's accrued amount. Mutates the
    /// existing header in place, so the same record can be reduced step by step over time, with each
    /// step adding only the newly reversed slice.
    /// </summary>
    /// <remarks>
    /// No-op if the row is missing, has no amount, is not Accrued, PartiallyReversed or PaidOut, or the
    /// target does not exceed what has already been reversed. Lines are left untouched so the original
    /// breakdown stays intact; the accumulated <see cref="OrderCommission.ReversedAmount"/> is the source
    /// of truth for how much is still payable.
    /// </remarks>
    /// <param name="order">The order being refunded or cancelled.</param>
    /// <param name="targetRatio">The fraction of the amount that should be reversed in total, 0 through 1.</param>
    /// <param name="reason">Why, recorded on the audit trail.</param>
    /// <param name="refundedAmount">The refunded amount recorded on the audit trail for refunds.</param>
    public virtual async Task ReverseToRatioAsync(Order order, decimal targetRatio,
        CommissionReversalReason reason, decimal refundedAmount = 0m)
    {
        ArgumentNullException.ThrowIfNull(order);
        // Out-of-range ratios are clamped: 1.5 reverses everything, and a negative value reverses
        // nothing.
        targetRatio = Math.Clamp(targetRatio, 0m, 1m);

        var gate = LockFor(order.Id);
        await gate.WaitAsync();
        try
        {
        var current = await GetCurrentForOrderAsync(order.Id);
        // Pending and fully Reversed rows are ignored, so a repeated cancellation after a full
        // reversal writes nothing.
        if (current is null
            || current.Amount <= 0m
            || current.Status is not (CommissionStatus.Accrued or CommissionStatus.PartiallyReversed or CommissionStatus.PaidOut))
        {
            return;
        }

        var targetReversed = current.Amount * targetRatio;
        // Reversal only ever grows. For example, with Amount 40, a ratio of 0.25 sets 10 and a
        // later 0.5 sets 20. Calling 0.25 again after that, or passing the same ratio twice,
        // changes nothing and adds no note.
        if (targetReversed <= current.ReversedAmount)
        {
            return;
        }

        // This is the cumulative target, not an increment, so callers pass the total fraction
        // refunded so far.
        current.ReversedAmount = targetReversed;

        // A PaidOut row keeps its status: the payout has already gone out, so the reversal is recorded
        // against it and shows up as a pending adjustment in GetTotalsAsync.
        if (current.Status != CommissionStatus.PaidOut)
        {
            current.Status = current.ReversedAmount >= current.Amount
                ? CommissionStatus.Reversed
                : CommissionStatus.PartiallyReversed;
        }

        var detailLanguage = await GetNoteLanguageAsync(order.StoreId);
        var languageId = detailLanguage?.Id ?? 0;

        // One culture for every figure in this line.
        var culture = NoteCulture(detailLanguage);

        // Every reason other than Refund is worded as a cancellation.
        var reasonResourceName = reason == CommissionReversalReason.Refund
            ? "Plugins.Misc.SalesCommissions.Note.Reason.Refund"
            : "Plugins.Misc.SalesCommissions.Note.Reason.OrderCancelled";
        var reasonTemplate = await _localizationService.GetResourceAsync(reasonResourceName, languageId);
        // Only the refund text takes an argument, the refunded amount as {0}. It uses two to four
        // decimals in the store language's culture.
        var reasonText = reason == CommissionReversalReason.Refund
            ? string.Format(reasonTemplate, refundedAmount.ToString("0.00##", culture))
            : reasonTemplate;

        var reversedTemplate = await _localizationService.GetResourceAsync(
            "Plugins.Misc.SalesCommissions.Note.ReversedTo",
            languageId);
        // The template receives the reason text as {0}, the total ratio as a whole percent as {1},
        // and the accrued amount as {2}. For example, 0.5 prints as 50 % or 50%, depending on the
        // culture.
        AppendNote(current, string.Format(reversedTemplate, reasonText,
            targetRatio.ToString("P0", culture), current.Amount.ToString("0.00##", culture)));
        current.UpdatedOnUtc = DateTime.UtcNow;
        await _orderCommissionRepository.UpdateAsync(current);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>Updates the order commission.</summary>
    /// <param name="orderCommission">The order commission.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    public virtual async Task UpdateAsync(OrderCommission orderCommission)
    {
        ArgumentNullException.ThrowIfNull(orderCommission);

        // Only the timestamp is set here. No status or amount rule is enforced, and no order lock
        // is taken.
        orderCommission.UpdatedOnUtc = DateTime.UtcNow;

        await _orderCommissionRepository.UpdateAsync(orderCommission);
    }

    #endregion
}
