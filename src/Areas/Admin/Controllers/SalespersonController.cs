/*
 * Runs the admin screens for sales person profiles: a grid page whose rows are fetched as JSON,
 * create and edit forms, delete, and a customer autocomplete for the form. Create and Edit each
 * check that the customer has no other profile in the chosen store, then copy the form fields onto
 * the entity. Next they apply the trial activation cap, save the profile and call
 * EnsureSingleDefaultForStoreAsync. A rejected post re-renders the same view through the model
 * factory. A successful one sets a notification and redirects to Edit. Every action needs admin
 * authorization plus the MANAGE_SALESPEOPLE permission.
 */
using Microsoft.AspNetCore.Mvc;
using Nop.Core.Domain.Customers;
using Nop.Plugin.Misc.SalesCommissions.Areas.Admin.Factories;
using Nop.Plugin.Misc.SalesCommissions.Areas.Admin.Models.Salespeople;
using Nop.Plugin.Misc.SalesCommissions.Domain;
using Nop.Plugin.Misc.SalesCommissions.Infrastructure;
using Nop.Plugin.Misc.SalesCommissions.Licensing;
using Nop.Plugin.Misc.SalesCommissions.Services;
using Nop.Services.Customers;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Web.Framework;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc.Filters;

namespace Nop.Plugin.Misc.SalesCommissions.Areas.Admin.Controllers;

[Area(AreaNames.ADMIN)]
[AuthorizeAdmin]
[AutoValidateAntiforgeryToken]
public class SalespersonController : BasePluginController
{
    private readonly ICustomerService _customerService;
    private readonly ILocalizationService _localizationService;
    private readonly INotificationService _notificationService;
    /// <summary>
    /// Used only by ApplyTrialCapAsync, to ask whether the profile's store may take another active
    /// profile.
    /// </summary>
    private readonly ISalesCommissionsLicenseService _licenseService;
    private readonly ISalesCommissionsModelFactory _modelFactory;
    private readonly ISalespersonService _salespersonService;

    public SalespersonController(ICustomerService customerService,
        ILocalizationService localizationService,
        INotificationService notificationService,
        ISalesCommissionsLicenseService licenseService,
        ISalesCommissionsModelFactory modelFactory,
        ISalespersonService salespersonService)
    {
        _customerService = customerService;
        _localizationService = localizationService;
        _notificationService = notificationService;
        _licenseService = licenseService;
        _modelFactory = modelFactory;
        _salespersonService = salespersonService;
    }

    /// <summary>
    /// Trial edition cap: returns true when a newly activated profile had to be held inactive because
    /// the license locks further activations in the store, and warns the user about it.
    /// </summary>
    private async Task<bool> ApplyTrialCapAsync(Salesperson salesperson, bool wasActive)
    {
        // Only an inactive-to-active change is capped. An already active profile, or one submitted
        // as inactive, returns false before the license is queried, so editing other fields of an
        // active profile never deactivates it.
        if (!salesperson.Active || wasActive)
            return false;

        if (!await _licenseService.IsSalespersonActivationLockedAsync(salesperson.StoreId))
            return false;

        // This changes the entity only in memory. The save still goes ahead, so the caller must
        // run this before its insert or update for the inactive state to be stored.
        salesperson.Active = false;
        _notificationService.WarningNotification(
            string.Format(await _localizationService.GetResourceAsync("Plugins.Misc.SalesCommissions.Trial.ActivationCapped"),
                2), true);

        return true;
    }

    [CheckPermission(SalesCommissionsPermissionConfigManager.MANAGE_SALESPEOPLE)]
    public virtual async Task<IActionResult> List()
    {
        // The GET renders the page with an empty search model; the POST overload below supplies
        // the grid rows as JSON.
        var model = await _modelFactory.PrepareSalespersonSearchModelAsync(new SalespersonSearchModel());
        return View(SalesCommissionsDefaults.AdminView(nameof(Salesperson), nameof(List)), model);
    }

    [HttpPost]
    [CheckPermission(SalesCommissionsPermissionConfigManager.MANAGE_SALESPEOPLE)]
    public virtual async Task<IActionResult> List(SalespersonSearchModel searchModel)
    {
        var model = await _modelFactory.PrepareSalespersonListModelAsync(searchModel);
        return Json(model);
    }

    [CheckPermission(SalesCommissionsPermissionConfigManager.MANAGE_SALESPEOPLE)]
    public virtual async Task<IActionResult> Create()
    {
        // A null entity tells the factory there is no existing profile. The new form starts with
        // Active checked.
        var model = await _modelFactory.PrepareSalespersonModelAsync(new SalespersonModel { Active = true }, null);
        return View(SalesCommissionsDefaults.AdminView(nameof(Salesperson), nameof(Create)), model);
    }

    [HttpPost]
    [CheckPermission(SalesCommissionsPermissionConfigManager.MANAGE_SALESPEOPLE)]
    public virtual async Task<IActionResult> Create(SalespersonModel model)
    {
        // A CustomerId of zero or less skips the lookup. A customer flagged Deleted is treated as
        // not found.
        var customer = model.CustomerId > 0 ? await _customerService.GetCustomerByIdAsync(model.CustomerId) : null;
        if (customer is { Deleted: true })
            customer = null;

        // The duplicate check is keyed by customer and store, so one customer can hold one profile
        // per store. For example, if customer 7 already has a profile in store 1, posting store 1
        // fails and posting store 2 passes.
        if (customer is null && model.CustomerId > 0)
            ModelState.AddModelError(nameof(model.CustomerId),
                await _localizationService.GetResourceAsync("Plugins.Misc.SalesCommissions.Salespeople.Fields.Customer.NotFound"));
        else if (customer is not null &&
                 await _salespersonService.GetSalespersonByCustomerIdAsync(customer.Id, model.StoreId) is not null)
            ModelState.AddModelError(nameof(model.CustomerId),
                await _localizationService.GetResourceAsync("Plugins.Misc.SalesCommissions.Salespeople.Fields.Customer.Duplicate"));

        // With CustomerId 0 no error message is added, yet the null customer still blocks creation
        // and the form is shown again.
        if (!ModelState.IsValid || customer is null)
        {
            var view = SalesCommissionsDefaults.AdminView(nameof(Salesperson), nameof(Create));
            // The posted model is passed back so the user's input survives the re-render.
            var prepared = await _modelFactory.PrepareSalespersonModelAsync(model, null);
            return View(view, prepared);
        }

        var salesperson = new Salesperson
        {
            CustomerId = customer.Id,
            DisplayName = model.DisplayName?.Trim(),
            StoreId = model.StoreId,
            DefaultCommissionPercent = model.DefaultCommissionPercent,
            AffiliateId = model.AffiliateId,
            IsDefaultForStore = model.IsDefaultForStore,
            Active = model.Active
        };

        // The second argument is false because a new profile has no earlier active state. Any
        // posted Active = true is therefore treated as an activation.
        await ApplyTrialCapAsync(salesperson, false);

        // The insert runs first, so the default-flag pass below works on the stored profile.
        await _salespersonService.InsertSalespersonAsync(salesperson);
        await _salespersonService.EnsureSingleDefaultForStoreAsync(salesperson);

        _notificationService.SuccessNotification(
            await _localizationService.GetResourceAsync("Plugins.Misc.SalesCommissions.Salespeople.Created"), true);

        // Redirecting to Edit with the new Id means a browser refresh does not post the form
        // again.
        return RedirectToAction(nameof(Edit), new { id = salesperson.Id });
    }

    /// <summary>
    /// Customer autocomplete for the Customer field.
    /// </summary>
    [HttpGet]
    [CheckPermission(SalesCommissionsPermissionConfigManager.MANAGE_SALESPEOPLE)]
    public virtual async Task<IActionResult> SearchCustomers(string term)
    {
        var customers = await _modelFactory.SearchRegisteredCustomersAsync(term);

        // Each item is shaped as label/value/email for the autocomplete box. The value is the
        // customer Id that the form posts back as CustomerId.
        return Json(customers.Select(customer => new
        {
            label = customer.Label,
            value = customer.Id,
            email = customer.Email
        }));
    }

    [CheckPermission(SalesCommissionsPermissionConfigManager.MANAGE_SALESPEOPLE)]
    public virtual async Task<IActionResult> Edit(int id)
    {
        // An unknown id goes back to the list without an error message.
        var salesperson = await _salespersonService.GetSalespersonByIdAsync(id);
        if (salesperson is null)
            return RedirectToAction(nameof(List));

        var model = await _modelFactory.PrepareSalespersonModelAsync(new SalespersonModel(), salesperson);
        return View(SalesCommissionsDefaults.AdminView(nameof(Salesperson), nameof(Edit)), model);
    }

    [HttpPost]
    [CheckPermission(SalesCommissionsPermissionConfigManager.MANAGE_SALESPEOPLE)]
    public virtual async Task<IActionResult> Edit(SalespersonModel model)
    {
        var salesperson = await _salespersonService.GetSalespersonByIdAsync(model.Id);
        if (salesperson is null)
            return RedirectToAction(nameof(List));

        // Edit never copies CustomerId, so the linked customer cannot change after creation. A store
        // change must not meet another profile of the same customer, as Create ensures.
        var sameCustomer = await _salespersonService.GetSalespersonByCustomerIdAsync(salesperson.CustomerId, model.StoreId);
        // If the store is unchanged, the lookup finds this same profile, so comparing Ids keeps a
        // profile from counting as its own duplicate.
        if (sameCustomer is not null && sameCustomer.Id != salesperson.Id)
            ModelState.AddModelError(nameof(model.StoreId),
                await _localizationService.GetResourceAsync("Plugins.Misc.SalesCommissions.Salespeople.Fields.Customer.Duplicate"));

        if (!ModelState.IsValid)
        {
            var view = SalesCommissionsDefaults.AdminView(nameof(Salesperson), nameof(Edit));
            // The posted model is passed along with the stored entity so the user's edits are kept
            // in the re-rendered form.
            var prepared = await _modelFactory.PrepareSalespersonModelAsync(model, salesperson);
            return View(view, prepared);
        }

        // Read before Active is overwritten below, so ApplyTrialCapAsync can tell whether this
        // save turns the profile on.
        var wasActive = salesperson.Active;

        salesperson.DisplayName = model.DisplayName?.Trim();
        // A store change is allowed here because the duplicate check above already covered the new
        // store.
        salesperson.StoreId = model.StoreId;
        salesperson.DefaultCommissionPercent = model.DefaultCommissionPercent;
        salesperson.AffiliateId = model.AffiliateId;
        salesperson.IsDefaultForStore = model.IsDefaultForStore;
        salesperson.Active = model.Active;

        // This must run before the update so that a capped Active = false is the value saved.
        await ApplyTrialCapAsync(salesperson, wasActive);

        await _salespersonService.UpdateSalespersonAsync(salesperson);
        // Runs after the update, so when this profile is flagged as the store default, the flag is
        // cleared on the other profiles in its store.
        await _salespersonService.EnsureSingleDefaultForStoreAsync(salesperson);

        _notificationService.SuccessNotification(
            await _localizationService.GetResourceAsync("Plugins.Misc.SalesCommissions.Salespeople.Updated"), true);

        return RedirectToAction(nameof(Edit), new { id = salesperson.Id });
    }

    [HttpPost]
    [CheckPermission(SalesCommissionsPermissionConfigManager.MANAGE_SALESPEOPLE)]
    public virtual async Task<IActionResult> Delete(int id)
    {
        // Delete accepts POST only and, like the other posts, passes the controller's antiforgery
        // check. An unknown id simply returns to the list.
        var salesperson = await _salespersonService.GetSalespersonByIdAsync(id);
        if (salesperson is null)
            return RedirectToAction(nameof(List));

        await _salespersonService.DeleteSalespersonAsync(salesperson);

        _notificationService.SuccessNotification(
            await _localizationService.GetResourceAsync("Plugins.Misc.SalesCommissions.Salespeople.Deleted"), true);

        return RedirectToAction(nameof(List));
    }
}
