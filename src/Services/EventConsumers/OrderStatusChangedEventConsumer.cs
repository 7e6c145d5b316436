/*
 * Handles order status transitions after loading the order's store settings. A move into Cancelled
 * reverses all commission when the store reverses on cancellation. A move into Complete accrues
 * commission when the store's trigger is on-completion. Any exception is logged and swallowed.
 */
using Nop.Core.Domain.Orders;
using Nop.Plugin.Misc.SalesCommissions.Domain;
using Nop.Services.Configuration;
using Nop.Services.Events;
using Nop.Services.Logging;

namespace Nop.Plugin.Misc.SalesCommissions.Services.EventConsumers;

/// <summary>
/// Reverses accrued commission when an order is cancelled (provided
/// <see cref="SalesCommissionsSettings.ReverseOnCancellation"/> is on) and performs the deferred
/// accrual for stores configured to accrue on completion. A failure here never affects the order.
/// </summary>
public class OrderStatusChangedEventConsumer : IConsumer<OrderStatusChangedEvent>
{
    #region Fields

    private readonly ILogger _logger;
    private readonly IOrderAttributionResolver _attributionResolver;
    private readonly IOrderCommissionService _orderCommissionService;
    private readonly ISettingService _settingService;

    #endregion

    #region Ctor

    /// <summary>Initializes a new instance of <see cref="OrderStatusChangedEventConsumer"/>.</summary>
    public OrderStatusChangedEventConsumer(ILogger logger,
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
    public async Task HandleEventAsync(OrderStatusChangedEvent eventMessage)
    {
        var order = eventMessage?.Order;
        // An event whose new status equals the previous status is not a transition, so neither
        // branch runs.
        if (order is null || order.OrderStatus == eventMessage.PreviousOrderStatus)
            return;

        try
        {
            var settings = await _settingService.LoadSettingAsync<SalesCommissionsSettings>(order.StoreId);

            // If cancellation reversal is off, a cancelled order falls through to the completion
            // check, fails it, and nothing happens.
            if (order.OrderStatus == OrderStatus.Cancelled && settings.ReverseOnCancellation)
            {
                // A ratio of one reverses the whole amount. The refund consumer passes the
                // refunded amount as the last argument, but a cancellation has no such amount, so
                // zero is passed.
                await _orderCommissionService.ReverseToRatioAsync(order, decimal.One, CommissionReversalReason.OrderCancelled, decimal.Zero);
                return;
            }

            if (order.OrderStatus == OrderStatus.Complete && settings.AccrualTrigger == AccrualTrigger.OnCompleted)
            {
                // The salesperson is resolved at completion, and a null result means no accrual.
                var (salesperson, source) = await _attributionResolver.ResolveAsync(order);
                if (salesperson is null)
                    return;

                await _orderCommissionService.AccrueAsync(order, salesperson, source);
            }
        }
        catch (Exception exception)
        {
            await _logger.ErrorAsync($"SalesCommissions: status-change handling failed for order #{order.Id}; the order is unaffected.", exception);
        }
    }

    #endregion
}
