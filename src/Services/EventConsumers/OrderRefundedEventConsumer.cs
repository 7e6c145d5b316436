using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Plugin.Misc.SalesCommissions.Domain;
using Nop.Services.Configuration;
using Nop.Services.Events;
using Nop.Services.Logging;

namespace Nop.Plugin.Misc.SalesCommissions.Services.EventConsumers;

/// <summary>
/// Reverses accrued commission when an order is refunded, provided the store's
/// <see cref="SalesCommissionsSettings.ReverseOnRefund"/> setting is on. Partial refunds use
/// nopCommerce's cumulative refunded amount, so repeated notifications converge on the same
/// target rather than double-counting. A failure here never affects the refund itself.
/// </summary>
public class OrderRefundedEventConsumer : IConsumer<OrderRefundedEvent>
{
    #region Fields

    private readonly ILogger _logger;
    private readonly IOrderCommissionService _orderCommissionService;
    private readonly ISettingService _settingService;

    #endregion

    #region Ctor

    /// <summary>Initializes a new instance of <see cref="OrderRefundedEventConsumer"/>.</summary>
    public OrderRefundedEventConsumer(ILogger logger,
        IOrderCommissionService orderCommissionService,
        ISettingService settingService)
    {
        _logger = logger;
        _orderCommissionService = orderCommissionService;
        _settingService = settingService;
    }

    #endregion

    #region Methods

    /// <inheritdoc />
    public async Task HandleEventAsync(OrderRefundedEvent eventMessage)
    {
        var order = eventMessage?.Order;
        if (order is null)
            return;

        try
        {
            var settings = await _settingService.LoadSettingAsync<SalesCommissionsSettings>(order.StoreId);
            if (!settings.ReverseOnRefund)
                return;

            // The ratio is cumulative refunded amount over order total: a 30 refund on a 120 order
            // gives 0.25. A fully refunded status, or a zero or negative total that would divide
            // by zero, reverses everything.
            var ratio = order.PaymentStatus == PaymentStatus.Refunded || order.OrderTotal <= decimal.Zero
                ? decimal.One
                : order.RefundedAmount / order.OrderTotal;

            // The ratio is the target share to reverse, so a repeated notification for the same
            // refund aims at the same ratio; the event amount is passed along as well.
            await _orderCommissionService.ReverseToRatioAsync(order, ratio, CommissionReversalReason.Refund, eventMessage.Amount);
        }
        catch (Exception exception)
        {
            // Errors are logged and swallowed so the refund itself always completes.
            await _logger.ErrorAsync($"SalesCommissions: reversal failed for refunded order #{order.Id}; the refund itself is unaffected.", exception);
        }
    }

    #endregion
}
