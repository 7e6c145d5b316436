using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Orders;
using Nop.Plugin.Misc.SalesCommissions.Domain;
using Nop.Services.Catalog;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Orders;

namespace Nop.Plugin.Misc.SalesCommissions.Services;

/// <inheritdoc />
public class CommissionCalculationService : ICommissionCalculationService
{
    private readonly ICategoryService _categoryService;
    private readonly ICommissionRuleService _ruleService;
    private readonly ICustomerService _customerService;
    private readonly IOrderService _orderService;
    private readonly IRoleCommissionService _roleCommissionService;
    private readonly ISettingService _settingService;

    public CommissionCalculationService(ICategoryService categoryService,
        ICommissionRuleService ruleService,
        ICustomerService customerService,
        IOrderService orderService,
        IRoleCommissionService roleCommissionService,
        ISettingService settingService)
    {
        _categoryService = categoryService;
        _ruleService = ruleService;
        _customerService = customerService;
        _orderService = orderService;
        _roleCommissionService = roleCommissionService;
        _settingService = settingService;
    }

    /// <inheritdoc />
    public virtual async Task<CommissionComputation> ComputeAsync(
        Order order, Salesperson salesperson)
    {
        ArgumentNullException.ThrowIfNull(order);
        ArgumentNullException.ThrowIfNull(salesperson);

        // Settings are loaded for the order's store, so the basis, discount and shipping options
        // can differ per store.
        var settings = await _settingService.LoadSettingAsync<SalesCommissionsSettings>(order.StoreId);
        var items = await _orderService.GetOrderItemsAsync(order.Id);
        var computation = new CommissionComputation();
        // An order with no items returns an empty computation with zero base and amount, without
        // looking up any rates.
        if (items.Count == 0)
            return computation;

        // The role rate is resolved once per order, not once per line, because it depends only on
        // the salesperson and the store.
        var roleRate = await ResolveRoleRateAsync(salesperson, order.StoreId);

        // The bases array lines up with items by index; the loop below reads bases[i] for
        // items[i].
        var bases = ComputeLineBases(order, items, settings, computation);

        for (var i = 0; i < items.Count; i++)
        {
            var item = items[i];
            var lineBase = bases[i];
            var (percent, source) = await ResolveLineRateAsync(salesperson, roleRate, item.ProductId, order.StoreId);
            // The percent is on a 0–100 scale: a base of 200 at 7.5 gives 200 × 7.5 / 100 = 15.
            var commission = lineBase * percent / 100m;

            computation.Lines.Add(new CommissionComputationLine
            {
                OrderItemId = item.Id,
                ProductId = item.ProductId,
                LineBase = lineBase,
                PercentApplied = percent,
                RateSource = source,
                LineCommission = commission
            });
            computation.CommissionableBase += lineBase;
            computation.Amount += commission;
        }

        return computation;
    }

    #region Private methods

    /// <summary>
    /// Computes each line's commissionable base. With the order-total basis the order total
    /// is split pro-rata by line value. Otherwise the basis selects PriceExclTax,
    /// PriceInclTax, or margin; an order-level discount is deducted pro-rata by line value
    /// (clamped at zero) when enabled, and shipping is added pro-rata only when opted in.
    /// </summary>
    private static decimal[] ComputeLineBases(Order order,
        IList<OrderItem> items, SalesCommissionsSettings settings,
        CommissionComputation computation)
    {
        var bases = new decimal[items.Count];
        // Pro-rata shares always use PriceExclTax, whatever the basis, so the tax-inclusive and
        // margin bases still split discount and shipping by line value excluding tax.
        var priceExcl = items.Select(i => i.PriceExclTax).ToArray();
        var priceExclTotal = priceExcl.Sum();

        if (settings.CommissionBasis == CommissionBasis.OrderTotal)
        {
            for (var i = 0; i < items.Count; i++)
            {
                // If every line is priced at zero, the order total is split evenly: with three
                // lines, each gets one third. Lines of 30 and 70 out of 100 get 0.3 and 0.7 of the
                // order total.
                var share = priceExclTotal > 0m ? priceExcl[i] / priceExclTotal : 1m / items.Count;
                bases[i] = order.OrderTotal * share;
            }

            // The order-total basis returns here, so the discount deduction and added shipping
            // below do not apply to it.
            return bases;
        }

        for (var i = 0; i < items.Count; i++)
        {
            var item = items[i];
            bases[i] = settings.CommissionBasis switch
            {
                CommissionBasis.LineSubtotalInclTax => item.PriceInclTax,
                CommissionBasis.Margin => ComputeLineMargin(item, computation),
                _ => item.PriceExclTax
            };
        }

        if (settings.DeductOrderLevelDiscountProportionally &&
            order.OrderDiscount > 0m && priceExclTotal > 0m)
        {
            for (var i = 0; i < items.Count; i++)
            {
                // Example: an order discount of 10, with lines of 30 and 70 excluding tax, takes 3
                // and 7 off those bases.
                var deduction = order.OrderDiscount * (priceExcl[i] / priceExclTotal);
                // The clamp keeps each base at zero or above, so the bases can add up to more than
                // the pre-discount total minus the discount.
                bases[i] = Math.Max(0m, bases[i] - deduction);
            }
        }

        if (settings.IncludeShippingInBase && order.OrderShippingExclTax > 0m && priceExclTotal > 0m)
        {
            // Shipping is added after the discount, so it is never reduced by the discount clamp.
            for (var i = 0; i < items.Count; i++)
                bases[i] += order.OrderShippingExclTax * (priceExcl[i] / priceExclTotal);
        }

        return bases;
    }

    /// <summary>
    /// Computes the margin base for one line. A missing cost (zero or less) is recorded on
    /// the computation so the report can surface the omission, and the line base is zero.
    /// </summary>
    private static decimal ComputeLineMargin(OrderItem item, CommissionComputation computation)
    {
        // A cost of zero or less is treated as unknown; the line then contributes no base and
        // HasMissingCosts is set.
        if (item.OriginalProductCost <= 0m)
        {
            computation.HasMissingCosts = true;
            return 0m;
        }

        // Cost is per unit and the price is the line total: a price of 100 for 4 units at a cost
        // of 20 gives a margin of 100 − 80 = 20. A negative margin is clamped to zero.
        return Math.Max(0m, item.PriceExclTax - (item.OriginalProductCost * item.Quantity));
    }

    /// <summary>
    /// The store-scoped role rate for the salesperson's linked user, or null when the
    /// salesperson has no linked customer or no role rate resolves for the store.
    /// </summary>
    private async Task<decimal?> ResolveRoleRateAsync(Salesperson salesperson, int storeId)
    {
        // A customer that cannot be found yields no role rate, and resolution falls back to no
        // rate.
        var customer = await _customerService.GetCustomerByIdAsync(salesperson.CustomerId);
        return customer is null
            ? null
            : (await _roleCommissionService.GetBestForCustomerAsync(customer, storeId))?.Percent;
    }

    /// <summary>
    /// Resolution order: matching rule → salesperson default → role-based commission →
    /// 0 (no rate). Rules are matched against all of the product's category mappings.
    /// </summary>
    private async Task<(decimal Percent, CommissionRateSource Source)> ResolveLineRateAsync(
        Salesperson salesperson, decimal? roleRate, int productId, int storeId)
    {
        // showHidden: true, so hidden or restricted categories match their rules whoever runs the
        // computation.
        var productCategories = await _categoryService.GetProductCategoriesByProductIdAsync(productId, showHidden: true);
        var categoryIds = productCategories.Select(pc => pc.CategoryId).ToList();

        var rule = await _ruleService.ResolveRuleAsync(salesperson.Id, productId, categoryIds, storeId);
        if (rule is not null)
            return (rule.Percent, CommissionRateSource.Rule);

        // A default of zero still counts as a rate and blocks the role rate; only a null default
        // falls through.
        if (salesperson.DefaultCommissionPercent.HasValue)
            return (salesperson.DefaultCommissionPercent.Value, CommissionRateSource.Salesperson);

        if (roleRate.HasValue)
            return (roleRate.Value, CommissionRateSource.Role);

        // With no rate found, the line is still recorded with 0 percent and source None.
        return (0m, CommissionRateSource.None);
    }

    #endregion
}

/// <summary>
/// Output of <see cref="ICommissionCalculationService.ComputeAsync"/>. Amount is the sum of
/// per-line commission; lines whose rate resolves to zero appear explicitly with
/// PercentApplied = 0.
/// </summary>
public class CommissionComputation
{
    /// <summary>
    /// Gets or sets the per-line breakdown.
    /// </summary>
    public IList<CommissionComputationLine> Lines { get; set; } = new List<CommissionComputationLine>();

    /// <summary>
    /// Gets or sets the summed commissionable base.
    /// </summary>
    public decimal CommissionableBase { get; set; }

    /// <summary>
    /// Gets or sets the summed commission amount.
    /// </summary>
    public decimal Amount { get; set; }

    /// <summary>
    /// Gets the effective aggregate percent (Amount / CommissionableBase × 100);
    /// zero when the base is zero.
    /// </summary>
    public decimal EffectivePercent =>
        CommissionableBase > 0m ? Amount / CommissionableBase * 100m : 0m;

    /// <summary>
    /// Gets or sets a value indicating whether any participating line had a missing product
    /// cost under the margin basis (such lines get a zero base).
    /// </summary>
    public bool HasMissingCosts { get; set; }
}

/// <summary>One line of a <see cref="CommissionComputation"/>.</summary>
public class CommissionComputationLine
{
    public int OrderItemId { get; set; }

    public int ProductId { get; set; }

    /// <summary>
    /// Gets or sets the line's commissionable base (after the configured basis and any
    /// order-level adjustments).
    /// </summary>
    public decimal LineBase { get; set; }

    public decimal PercentApplied { get; set; }

    public CommissionRateSource RateSource { get; set; }

    public decimal LineCommission { get; set; }
}
