/*
 * Handles two actions posted from the admin order page: choosing which salesperson earns an
 * order's commission, and recomputing that commission. Both load the order, quietly return to the
 * order page when it is missing or deleted, and hand the real work to the order commission
 * service. Each reports the outcome as a success, warning or error notification and then redirects
 * back to the order's Edit page. Assign also asks IsTriggerFiredAsync whether the store's accrual
 * trigger already counts this order as settleable, and passes that flag on.
 */
using Microsoft.AspNetCore.Mvc;
using Nop.Core.Domain.Orders;
using Nop.Data;
using Nop.Plugin.Misc.SalesCommissions.Domain;
using Nop.Plugin.Misc.SalesCommissions.Infrastructure;
using Nop.Plugin.Misc.SalesCommissions.Services;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Web.Framework;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc.Filters;

namespace Nop.Plugin.Misc.SalesCommissions.Areas.Admin.Controllers;

[AutoValidateAntiforgeryToken]
[Area(AreaNames.ADMIN)]
[AuthorizeAdmin]
public class OrderCommissionController : BasePluginController
{
    private readonly ICustomerService _customerService;
    private readonly ILocalizationService _localizationService;
    private readonly INotificationService _notificationService;
    private readonly IOrderAttributionResolver _attributionResolver;
    private readonly IOrderCommissionService _orderCommissionService;
    private readonly IOrderService _orderService;
    private readonly ISalespersonService _salespersonService;
    private readonly ISettingService _settingService;

    public OrderCommissionController(ICustomerService customerService,
        ILocalizationService localizationService,
        INotificationService notificationService,
        IOrderAttributionResolver attributionResolver,
        IOrderCommissionService orderCommissionService,
        IOrderService orderService,
        ISalespersonService salespersonService,
        ISettingService settingService)
    {
        _customerService = customerService;
        _localizationService = localizationService;
        _notificationService = notificationService;
        _attributionResolver = attributionResolver;
        _orderCommissionService = orderCommissionService;
        _orderService = orderService;
        _salespersonService = salespersonService;
        _settingService = settingService;
    }

    /// <summary>
    /// Whether the store's configured accrual trigger considers this order's
    /// current state settleable.
    /// </summary>
    private async Task<bool> IsTriggerFiredAsync(Order order)
    {
        // Settings are loaded for the order's own store, so stores with different accrual triggers
        // judge their orders differently.
        var settings = await _settingService.LoadSettingAsync<SalesCommissionsSettings>(order.StoreId);

        // OnCompleted needs status Complete, OnPlaced is always true, and every other value needs
        // a paid date. Example: under OnCompleted, a paid order still in Processing returns false.
        return settings.AccrualTrigger switch
        {
            AccrualTrigger.OnCompleted => order.OrderStatus == OrderStatus.Complete,
            AccrualTrigger.OnPlaced => true,
            _ => order.PaidDateUtc != null
        };
    }

    /// <summary>
    /// Redirects to the Order controller's Edit action in the admin area, which is the page that
    /// posted here.
    /// </summary>
    private IActionResult BackToOrder(int orderId)
        => RedirectToAction("Edit", "Order", new { id = orderId, area = AreaNames.ADMIN });

    /// <summary>
    /// Sets the order's earner from the panel: the picked salesperson, or —
    /// when none is picked — the salesperson ensured for the customer found
    /// by email. An unknown or inactive salesperson leaves the order
    /// unchanged with an error notice.
    /// </summary>
    [HttpPost]
    [CheckPermission(SalesCommissionsPermissionConfigManager.MANAGE)]
    public virtual async Task<IActionResult> Assign(int orderId, int salespersonId, string customerEmail)
    {
        var order = await _orderService.GetOrderByIdAsync(orderId);
        // This is true both when the order is null (null != false) and when it is soft-deleted.
        if (order?.Deleted != false)
            return BackToOrder(orderId);

        Salesperson salesperson = null;

        // A positive salesperson id takes precedence, and the email is used only when no
        // salesperson was picked.
        if (salespersonId > 0)
            salesperson = await _salespersonService.GetSalespersonByIdAsync(salespersonId);
        else if (!string.IsNullOrWhiteSpace(customerEmail))
        {
            // The trimmed email finds a customer, and EnsureEarnerAsync returns a salesperson for
            // that customer in the order's store.
            var customer = await _customerService.GetCustomerByEmailAsync(customerEmail.Trim());
            if (customer != null)
                salesperson = await _attributionResolver.EnsureEarnerAsync(customer.Id, order.StoreId);
        }

        // An unknown id, an email with no customer, and an inactive salesperson all end here with
        // the same notice, and the order is left unchanged.
        if (salesperson == null || !salesperson.Active)
        {
            _notificationService.ErrorNotification(await _localizationService.GetResourceAsync(
                "Plugins.Misc.SalesCommissions.OrderPanel.Assign.NotFound"));

            return BackToOrder(orderId);
        }

        // The trigger flag is computed from the order's state at this moment. A false result from
        // ReassignAsync is reported with the paid-out message.
        if (await _orderCommissionService.ReassignAsync(
            order, salesperson, await IsTriggerFiredAsync(order)))
        {
            _notificationService.SuccessNotification(await _localizationService.GetResourceAsync(
                "Plugins.Misc.SalesCommissions.OrderPanel.Assign.Success"));
        }
        else
        {
            _notificationService.ErrorNotification(await _localizationService.GetResourceAsync(
                "Plugins.Misc.SalesCommissions.OrderPanel.Assign.PaidOut"));
        }

        return BackToOrder(orderId);
    }

    [HttpPost]
    [CheckPermission(SalesCommissionsPermissionConfigManager.MANAGE)]
    public virtual async Task<IActionResult> Recompute(int orderId)
    {
        var order = await _orderService.GetOrderByIdAsync(orderId);
        if (order?.Deleted != false)
            return BackToOrder(orderId);

        // A false result is shown as a warning, not an error, because the recompute simply did not
        // apply to this order.
        if (await _orderCommissionService.RecomputeAsync(order))
        {
            _notificationService.SuccessNotification(await _localizationService.GetResourceAsync(
                "Plugins.Misc.SalesCommissions.OrderPanel.Recompute.Success"));
        }
        else
        {
            _notificationService.WarningNotification(await _localizationService.GetResourceAsync(
                "Plugins.Misc.SalesCommissions.OrderPanel.Recompute.NotApplicable"));
        }

        return BackToOrder(orderId);
    }
}
