/*
 * Renders the sales-commission panel inside an admin order page. It takes the order from the
 * widget's additional data, returns empty content when there is no saved order or the user lacks
 * the plugin's MANAGE permission, and otherwise asks the model factory for a panel model by order
 * id. It then renders that model with a fixed view path inside the plugin folder.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Nop.Plugin.Misc.SalesCommissions.Areas.Admin.Factories;
using Nop.Plugin.Misc.SalesCommissions.Infrastructure;
using Nop.Services.Security;
using Nop.Web.Areas.Admin.Models.Orders;
using Nop.Web.Framework.Components;

namespace Nop.Plugin.Misc.SalesCommissions.Components;

public class OrderCommissionPanelViewComponent : NopViewComponent
{
    private readonly IPermissionService _permissionService;
    private readonly ISalesCommissionsModelFactory _modelFactory;

    public OrderCommissionPanelViewComponent(
        IPermissionService permissionService,
        ISalesCommissionsModelFactory modelFactory)
    {
        _permissionService = permissionService;
        _modelFactory = modelFactory;
    }

    public async Task<IViewComponentResult> InvokeAsync(string widgetZone, object additionalData)
    {
        // The pattern match rejects null or any other type, and Id 0 stands for an order that is
        // not saved yet. Either way the result is empty output and no error.
        if (additionalData is not OrderModel orderModel || orderModel.Id == 0)
            return Content(string.Empty);

        // A failed permission check also returns empty content, so the panel is hidden without
        // blocking the rest of the order page.
        if (!await _permissionService.AuthorizeAsync(SalesCommissionsPermissionConfigManager.MANAGE))
            return Content(string.Empty);

        var model = await _modelFactory.PrepareOrderPanelModelAsync(orderModel.Id);
        return View("~/Plugins/Misc.SalesCommissions/Areas/Admin/Views/Shared/Components/OrderCommissionPanel/Default.cshtml", model);
    }
}
