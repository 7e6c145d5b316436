/*
 * Admin create, edit, list and delete pages for default commission rates tied to customer roles,
 * each with a percent, a priority and an active flag. Every rate is stored and checked with store
 * id 0, and a role may hold only one rate there. Both Create and Edit run that uniqueness check
 * before testing model state, so a duplicate role blocks the save and is shown with any other
 * validation errors. The list page only asks the service whether any rate exists, and the grid
 * then fetches its rows as JSON from the POST List action. Saves redirect to the row's Edit page,
 * and unknown ids redirect to the list.
 */
using Microsoft.AspNetCore.Mvc;
using Nop.Plugin.Misc.SalesCommissions.Areas.Admin.Factories;
using Nop.Plugin.Misc.SalesCommissions.Areas.Admin.Models.RoleCommissions;
using Nop.Plugin.Misc.SalesCommissions.Domain;
using Nop.Plugin.Misc.SalesCommissions.Infrastructure;
using Nop.Plugin.Misc.SalesCommissions.Services;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Web.Framework;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc.Filters;

namespace Nop.Plugin.Misc.SalesCommissions.Areas.Admin.Controllers;

[AutoValidateAntiforgeryToken]
[Area(AreaNames.ADMIN)]
[AuthorizeAdmin]
public class RoleCommissionController : BasePluginController
{
    private readonly ILocalizationService _localizationService;
    private readonly INotificationService _notificationService;
    private readonly IRoleCommissionService _roleCommissionService;
    private readonly ISalesCommissionsModelFactory _modelFactory;

    public RoleCommissionController(ILocalizationService localizationService,
        INotificationService notificationService,
        IRoleCommissionService roleCommissionService,
        ISalesCommissionsModelFactory modelFactory)
    {
        _localizationService = localizationService;
        _notificationService = notificationService;
        _roleCommissionService = roleCommissionService;
        _modelFactory = modelFactory;
    }

    #region Methods

    [CheckPermission(SalesCommissionsPermissionConfigManager.MANAGE_SALESPEOPLE)]
    public virtual async Task<IActionResult> List()
    {
        // Asking for a page of one row is enough to read TotalCount. HasAny is true when at least
        // one store-0 rate exists.
        var searchModel = new RoleCommissionSearchModel
        {
            HasAny = (await _roleCommissionService.GetAllRoleCommissionsAsync(
                storeId: 0, pageSize: 1)).TotalCount > 0
        };
        // The grid's page size is set on the search model before the view renders it.
        searchModel.SetGridPageSize();

        return View(SalesCommissionsDefaults.AdminView(nameof(RoleCommission), nameof(List)), searchModel);
    }

    [HttpPost]
    [CheckPermission(SalesCommissionsPermissionConfigManager.MANAGE_SALESPEOPLE)]
    public virtual async Task<IActionResult> List(RoleCommissionSearchModel searchModel)
    {
        var model = await _modelFactory.PrepareRoleCommissionListModelAsync(searchModel);

        return Json(model);
    }

    [CheckPermission(SalesCommissionsPermissionConfigManager.MANAGE_SALESPEOPLE)]
    public virtual async Task<IActionResult> Create()
    {
        // New rates start active, and the factory fills the form's lists.
        var model = await _modelFactory.PrepareRoleCommissionModelAsync(new RoleCommissionModel { Active = true });

        return View(SalesCommissionsDefaults.AdminView(nameof(RoleCommission), nameof(Create)), model);
    }

    [HttpPost]
    [CheckPermission(SalesCommissionsPermissionConfigManager.MANAGE_SALESPEOPLE)]
    public virtual async Task<IActionResult> Create(RoleCommissionModel model)
    {
        //a role may carry only one default rate
        if (await _roleCommissionService.ExistsForRoleAsync(
            model.CustomerRoleId, 0))
        {
            // The check passes store 0, matching the StoreId every rate is saved with below. The
            // error is keyed to the role field so it shows beside that input.
            ModelState.AddModelError(nameof(RoleCommissionModel.CustomerRoleId),
                await _localizationService.GetResourceAsync("Plugins.Misc.SalesCommissions.RoleCommissions.Fields.Role.Duplicate"));
        }

        if (!ModelState.IsValid)
            return View(SalesCommissionsDefaults.AdminView(nameof(RoleCommission), nameof(Create)),
                await _modelFactory.PrepareRoleCommissionModelAsync(model));

        // StoreId is fixed at 0 for every rate created here.
        var roleCommission = new RoleCommission
        {
            CustomerRoleId = model.CustomerRoleId,
            StoreId = 0,
            Percent = model.Percent,
            Priority = model.Priority,
            Active = model.Active
        };

        await _roleCommissionService.InsertRoleCommissionAsync(roleCommission);
        _notificationService.SuccessNotification(
            await _localizationService.GetResourceAsync("Plugins.Misc.SalesCommissions.RoleCommissions.Created"));

        // Post-redirect-get to the new rate's Edit page, using the Id it carries after
        // InsertRoleCommissionAsync.
        return RedirectToAction(nameof(Edit), new { id = roleCommission.Id });
    }

    [CheckPermission(SalesCommissionsPermissionConfigManager.MANAGE_SALESPEOPLE)]
    public virtual async Task<IActionResult> Edit(int id)
    {
        var roleCommission = await _roleCommissionService.GetRoleCommissionByIdAsync(id);
        if (roleCommission == null)
            return RedirectToAction(nameof(List));

        var model = await _modelFactory.PrepareRoleCommissionModelAsync(new RoleCommissionModel(), roleCommission);

        return View(SalesCommissionsDefaults.AdminView(nameof(RoleCommission), nameof(Edit)), model);
    }

    [HttpPost]
    [CheckPermission(SalesCommissionsPermissionConfigManager.MANAGE_SALESPEOPLE)]
    public virtual async Task<IActionResult> Edit(RoleCommissionModel model)
    {
        // A missing row, for example one deleted in another tab, sends the user back to the list
        // before any validation runs.
        var roleCommission = await _roleCommissionService.GetRoleCommissionByIdAsync(model.Id);
        if (roleCommission == null)
            return RedirectToAction(nameof(List));

        //re-check uniqueness, ignoring this row itself
        if (await _roleCommissionService.ExistsForRoleAsync(
            model.CustomerRoleId, 0, excludeId: model.Id))
        {
            // excludeId keeps a row from clashing with itself. Example: row 5 holds role 3; saving
            // row 5 with role 3 passes, but moving it to role 4 while row 7 holds role 4 adds this
            // error.
            ModelState.AddModelError(nameof(RoleCommissionModel.CustomerRoleId),
                await _localizationService.GetResourceAsync("Plugins.Misc.SalesCommissions.RoleCommissions.Fields.Role.Duplicate"));
        }

        if (!ModelState.IsValid)
            return View(SalesCommissionsDefaults.AdminView(nameof(RoleCommission), nameof(Edit)),
                await _modelFactory.PrepareRoleCommissionModelAsync(model, roleCommission));

        // Only the editable fields are copied, so StoreId keeps the value already stored on the
        // row.
        roleCommission.CustomerRoleId = model.CustomerRoleId;
        roleCommission.Percent = model.Percent;
        roleCommission.Priority = model.Priority;
        roleCommission.Active = model.Active;

        await _roleCommissionService.UpdateRoleCommissionAsync(roleCommission);
        _notificationService.SuccessNotification(
            await _localizationService.GetResourceAsync("Plugins.Misc.SalesCommissions.RoleCommissions.Updated"));

        return RedirectToAction(nameof(Edit), new { id = roleCommission.Id });
    }

    [HttpPost]
    [CheckPermission(SalesCommissionsPermissionConfigManager.MANAGE_SALESPEOPLE)]
    public virtual async Task<IActionResult> Delete(int id)
    {
        var roleCommission = await _roleCommissionService.GetRoleCommissionByIdAsync(id);
        if (roleCommission == null)
            return RedirectToAction(nameof(List));

        // Only the POST action reaches this delete, and the antiforgery check applies to it, so a
        // plain link cannot remove a rate.
        await _roleCommissionService.DeleteRoleCommissionAsync(roleCommission);
        _notificationService.SuccessNotification(
            await _localizationService.GetResourceAsync("Plugins.Misc.SalesCommissions.RoleCommissions.Deleted"));

        return RedirectToAction(nameof(List));
    }

    #endregion
}
