/*
 * Admin create, edit, list and delete pages for commission rules, each pointing a salesperson at
 * one category or one product with a percent and a priority. The list page renders a grid shell
 * from the GET action, and the grid pulls its rows as JSON from the POST action. Create and Edit
 * posts first turn the form's category pick or typed product reference into an entity id through
 * ResolveEntityIdAsync. They save only when model state is valid and that id is nonzero, and
 * otherwise redisplay the form. After a save they redirect to the rule's Edit page, and an unknown
 * rule id on Edit or Delete sends the user back to the list.
 */
using Microsoft.AspNetCore.Mvc;
using Nop.Plugin.Misc.SalesCommissions.Areas.Admin.Factories;
using Nop.Plugin.Misc.SalesCommissions.Areas.Admin.Models.Rules;
using Nop.Plugin.Misc.SalesCommissions.Domain;
using Nop.Plugin.Misc.SalesCommissions.Infrastructure;
using Nop.Plugin.Misc.SalesCommissions.Services;
using Nop.Services.Catalog;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Web.Framework;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc.Filters;

namespace Nop.Plugin.Misc.SalesCommissions.Areas.Admin.Controllers;

[AutoValidateAntiforgeryToken]
[Area(AreaNames.ADMIN)]
[AuthorizeAdmin]
public class CommissionRuleController : BasePluginController
{
    private readonly ICommissionRuleService _ruleService;
    private readonly ILocalizationService _localizationService;
    private readonly INotificationService _notificationService;
    private readonly IProductService _productService;
    private readonly ISalesCommissionsModelFactory _modelFactory;

    public CommissionRuleController(ICommissionRuleService ruleService,
        ILocalizationService localizationService,
        INotificationService notificationService,
        IProductService productService,
        ISalesCommissionsModelFactory modelFactory)
    {
        _ruleService = ruleService;
        _localizationService = localizationService;
        _notificationService = notificationService;
        _productService = productService;
        _modelFactory = modelFactory;
    }

    /// <summary>
    /// Resolves the rule's entity id from the submitted form: the picked
    /// category for a category rule, or the typed product SKU / id for a
    /// product rule. Adds a validation error and returns 0 when a product
    /// reference cannot be resolved.
    /// </summary>
    private async Task<int> ResolveEntityIdAsync(CommissionRuleModel model)
    {
        // Only the category scope takes the picked category. Every other scope value, including the
        // product scope set in Create, is resolved as a product reference below.
        if (model.ScopeId == (int)CommissionRuleScope.Category)
            return model.CategoryId;

        // The null-conditional keeps a missing field from throwing, and an empty or blank
        // reference returns 0 without a model error; callers still refuse to save on 0.
        var reference = model.ProductSkuOrId?.Trim();
        if (string.IsNullOrEmpty(reference))
            return 0;

        //a typed SKU is resolved to its product id; a bare id also resolves when no SKU matches
        var product = await _productService.GetProductBySkuAsync(reference)
            ?? (int.TryParse(reference, out var productId)
                ? await _productService.GetProductByIdAsync(productId)
                : null);

        // The SKU lookup runs first, so a reference such as "123" that is some product's SKU wins
        // over product id 123. A soft-deleted product is rejected the same way as one that was
        // never found.
        if (product is null || product.Deleted)
        {
            // The error is keyed to the ProductSkuOrId field so the form shows it beside the
            // product input. Returning 0 as well lets callers reject the post through either
            // check.
            ModelState.AddModelError(nameof(CommissionRuleModel.ProductSkuOrId),
                await _localizationService.GetResourceAsync("Plugins.Misc.SalesCommissions.Rules.Fields.Product.NotFound"));
            return 0;
        }

        return product.Id;
    }

    [CheckPermission(SalesCommissionsPermissionConfigManager.MANAGE_SALESPEOPLE)]
    public virtual async Task<IActionResult> List()
    {
        // The factory fills the empty search model, such as its grid settings, before the view
        // renders it.
        var searchModel = await _modelFactory.PrepareRuleSearchModelAsync(new CommissionRuleSearchModel());

        return View(SalesCommissionsDefaults.AdminView(nameof(CommissionRule), nameof(List)), searchModel);
    }

    [HttpPost]
    [CheckPermission(SalesCommissionsPermissionConfigManager.MANAGE_SALESPEOPLE)]
    public virtual async Task<IActionResult> List(CommissionRuleSearchModel searchModel)
    {
        // Returns the page of rows the grid asked for as JSON, not as a view.
        var model = await _modelFactory.PrepareRuleListModelAsync(searchModel);

        return Json(model);
    }

    /// <summary>
    /// Lookup endpoint for the product rule editor: up to 20 products, hidden
    /// ones included, whose name, SKU or manufacturer part number contains the
    /// typed term. Terms shorter than two characters return an empty array.
    /// </summary>
    [HttpGet]
    [CheckPermission(SalesCommissionsPermissionConfigManager.MANAGE_SALESPEOPLE)]
    public virtual async Task<IActionResult> ProductSearch(string term)
    {
        term = term?.Trim();
        // Example: "  a " trims to "a", which is under two characters, so no product query runs
        // and the result is an empty JSON array.
        if (string.IsNullOrEmpty(term) || term.Length < 2)
            return Json(Enumerable.Empty<object>());

        // pageSize 20 caps the answer at the first page. visibleIndividuallyOnly false and
        // showHidden true keep products that the public catalog would filter out.
        var products = await _productService.SearchProductsAsync(
            visibleIndividuallyOnly: false,
            keywords: term,
            searchSku: true,
            pageSize: 20,
            showHidden: true);

        // Each product is projected to just its id, name and SKU, so the editor's lookup gets no
        // other product data.
        var results = products
            .Select(product => new
            {
                ProductId = product.Id,
                ProductName = product.Name,
                Sku = product.Sku
            });

        return Json(results);
    }

    [CheckPermission(SalesCommissionsPermissionConfigManager.MANAGE_SALESPEOPLE)]
    public virtual async Task<IActionResult> Create()
    {
        // New rules start active and in the product scope.
        var model = await _modelFactory.PrepareRuleModelAsync(
            new CommissionRuleModel { Active = true, ScopeId = (int)CommissionRuleScope.Product });

        return View(SalesCommissionsDefaults.AdminView(nameof(CommissionRule), nameof(Create)), model);
    }

    [HttpPost]
    [CheckPermission(SalesCommissionsPermissionConfigManager.MANAGE_SALESPEOPLE)]
    public virtual async Task<IActionResult> Create(CommissionRuleModel model)
    {
        // This runs before the ModelState check because it can add its own model error, which the
        // check must see.
        var entityId = await ResolveEntityIdAsync(model);

        // The form is rebuilt through the factory so its lists are filled again. The posted values
        // are kept for the user to correct.
        if (!ModelState.IsValid || entityId == 0)
            return View(SalesCommissionsDefaults.AdminView(nameof(CommissionRule), nameof(Create)),
                await _modelFactory.PrepareRuleModelAsync(model));

        // StoreId is fixed at 0 for every rule created here. The product or category id comes from
        // the resolver, not straight from the form.
        var rule = new CommissionRule
        {
            SalespersonId = model.SalespersonId,
            StoreId = 0,
            ScopeId = model.ScopeId,
            EntityId = entityId,
            Percent = model.Percent,
            Priority = model.Priority,
            Active = model.Active
        };

        await _ruleService.InsertRuleAsync(rule);
        _notificationService.SuccessNotification(
            await _localizationService.GetResourceAsync("Plugins.Misc.SalesCommissions.Rules.Created"));

        // Post-redirect-get to the new rule's Edit page, using the Id the rule carries after
        // InsertRuleAsync.
        return RedirectToAction(nameof(Edit), new { id = rule.Id });
    }

    [CheckPermission(SalesCommissionsPermissionConfigManager.MANAGE_SALESPEOPLE)]
    public virtual async Task<IActionResult> Edit(int id)
    {
        var rule = await _ruleService.GetRuleByIdAsync(id);
        if (rule == null)
            return RedirectToAction(nameof(List));

        var model = await _modelFactory.PrepareRuleModelAsync(new CommissionRuleModel(), rule);

        return View(SalesCommissionsDefaults.AdminView(nameof(CommissionRule), nameof(Edit)), model);
    }

    [HttpPost]
    [CheckPermission(SalesCommissionsPermissionConfigManager.MANAGE_SALESPEOPLE)]
    public virtual async Task<IActionResult> Edit(CommissionRuleModel model)
    {
        // The stored row is loaded before anything else, so a post for a missing or already
        // deleted rule goes back to the list without validating.
        var rule = await _ruleService.GetRuleByIdAsync(model.Id);
        if (rule == null)
            return RedirectToAction(nameof(List));

        var entityId = await ResolveEntityIdAsync(model);

        // The stored rule is passed along with the posted model so the factory can rebuild the
        // Edit form around that entity.
        if (!ModelState.IsValid || entityId == 0)
            return View(SalesCommissionsDefaults.AdminView(nameof(CommissionRule), nameof(Edit)),
                await _modelFactory.PrepareRuleModelAsync(model, rule));

        // Only the editable fields are copied, so StoreId keeps whatever value the row already
        // had.
        rule.SalespersonId = model.SalespersonId;
        rule.ScopeId = model.ScopeId;
        rule.EntityId = entityId;
        rule.Percent = model.Percent;
        rule.Priority = model.Priority;
        rule.Active = model.Active;

        await _ruleService.UpdateRuleAsync(rule);
        _notificationService.SuccessNotification(
            await _localizationService.GetResourceAsync("Plugins.Misc.SalesCommissions.Rules.Updated"));

        return RedirectToAction(nameof(Edit), new { id = rule.Id });
    }

    [HttpPost]
    [CheckPermission(SalesCommissionsPermissionConfigManager.MANAGE_SALESPEOPLE)]
    public virtual async Task<IActionResult> Delete(int id)
    {
        var rule = await _ruleService.GetRuleByIdAsync(id);
        if (rule == null)
            return RedirectToAction(nameof(List));

        // Only the POST action reaches this delete, and the antiforgery check applies to it.
        await _ruleService.DeleteRuleAsync(rule);
        _notificationService.SuccessNotification(
            await _localizationService.GetResourceAsync("Plugins.Misc.SalesCommissions.Rules.Deleted"));

        return RedirectToAction(nameof(List));
    }
}
