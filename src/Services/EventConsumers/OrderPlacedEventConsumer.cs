using Nop.Core.Domain.Orders;
using Nop.Plugin.Misc.SalesCommissions.Domain;
using Nop.Services.Configuration;
using Nop.Services.Events;
using Nop.Services.Logging;

namespace Nop.Plugin.Misc.SalesCommissions.Services.EventConsumers;

/// <summary>
/// Reacts to a newly placed order: with an <see cref="AccrualTrigger.OnPlaced"/> trigger it
/// accrues immediately; with any other trigger it only attributes (records who sold it) and lets
/// the paid or status-change handlers finish the accrual later. A failure here never affects the
/// order itself.
/// </summary>
public class OrderPlacedEventConsumer : IConsumer<OrderPlacedEvent>
{
    #region Fields

    private readonly ILogger _logger;
    private readonly IOrderAttributionResolver _attributionResolver;
    private readonly IOrderCommissionService _orderCommissionService;
    private readonly ISettingService _settingService;

    #endregion

    #region Ctor

    /// <summary>Initializes a new instance of <see cref="OrderPlacedEventConsumer"/>.</summary>
    public OrderPlacedEventConsumer(ILogger logger,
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
    public async Task HandleEventAsync(OrderPlacedEvent eventMessage)
    {
        var order = eventMessage?.Order;
        if (order is null)
            return;

        try
        {
            var settings = await _settingService.LoadSettingAsync<SalesCommissionsSettings>(order.StoreId);
            // Attribution runs before the trigger check, so the salesperson is recorded at
            // placement even when accrual waits for payment or completion.
            var (salesperson, source) = await _attributionResolver.ResolveAsync(order);
            if (salesperson is null)
                return;

            // Only the placed trigger accrues now; any other trigger just stores the attribution
            // for a later handler to accrue.
            if (settings.AccrualTrigger == AccrualTrigger.OnPlaced)
                await _orderCommissionService.AccrueAsync(order, salesperson, source);
            else
                await _orderCommissionService.AttributeAsync(order, salesperson, source);
        }
        catch (Exception exception)
        {
            // Errors are logged and swallowed so order placement is never interrupted.
            await _logger.ErrorAsync($"SalesCommissions: attribution failed for order #{order.Id}; the order itself is unaffected.", exception);
        }
    }

    #endregion
}
