/*
 * Handles the order-paid notification by loading the order's store settings, resolving who sold
 * the order, and passing the order to the commission service to accrue. It acts only when the
 * store's trigger is the paid trigger; the placed and status-change consumers cover the other
 * triggers. Any exception while loading, resolving or accruing is logged and swallowed, so the
 * paid event carries on.
 */
using Nop.Core.Domain.Orders;
using Nop.Plugin.Misc.SalesCommissions.Domain;
using Nop.Services.Configuration;
using Nop.Services.Events;
using Nop.Services.Logging;

namespace Nop.Plugin.Misc.SalesCommissions.Services.EventConsumers;

/// <summary>
/// Accrues commission when an order is paid, provided the store's accrual trigger is
/// <see cref="AccrualTrigger.OnPaid"/>. A failure here never affects the order itself.
/// </summary>
public class OrderPaidEventConsumer : IConsumer<OrderPaidEvent>
{
    #region Fields

    private readonly ILogger _logger;
    private readonly IOrderAttributionResolver _attributionResolver;
    private readonly IOrderCommissionService _orderCommissionService;
    private readonly ISettingService _settingService;

    #endregion

    #region Ctor

    /// <summary>Initializes a new instance of <see cref="OrderPaidEventConsumer"/>.</summary>
    public OrderPaidEventConsumer(ILogger logger,
        IOrderAttributionResolver attributionResolver,
        IOrderCommissionService orderCommissionService,
        ISettingService settingService)
    {
        _logger = logger;
        _attributionResolver = attributionResolver;
        _orderCommissionService = orderCommissionService;
        _settingService = settingService;
    }

    #endregion

    #region Methods

    /// <inheritdoc />
    public async Task HandleEventAsync(OrderPaidEvent eventMessage)
    {
        var order = eventMessage?.Order;
        if (order is null)
            return;

        try
        {
            // Settings are loaded per store using the order's StoreId, so each store can use its
            // own trigger.
            var settings = await _settingService.LoadSettingAsync<SalesCommissionsSettings>(order.StoreId);
            if (settings.AccrualTrigger != AccrualTrigger.OnPaid)
                return;

            var (salesperson, source) = await _attributionResolver.ResolveAsync(order);
            // A null salesperson means the order has no attribution, so nothing accrues.
            if (salesperson is null)
                return;

            await _orderCommissionService.AccrueAsync(order, salesperson, source);
        }
        catch (Exception exception)
        {
            // The order is non-null here because the null check returns before the try block.
            await _logger.ErrorAsync($"SalesCommissions: accrual failed for order #{order.Id}; the order itself is unaffected.", exception);
        }
    }

    #endregion
}
