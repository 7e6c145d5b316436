/*
 * Carries one commission rule for the admin edit form: a salesperson, a scope, a percent, a
 * priority and an active flag, plus option lists for the salesperson, scope and category
 * dropdowns. CommissionRuleValidator checks this model, and which target field it requires depends
 * on the scope.
 */
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace Nop.Plugin.Misc.SalesCommissions.Areas.Admin.Models.Rules;

public record CommissionRuleModel : BaseNopEntityModel
{
    public CommissionRuleModel()
    {
        AvailableSalespeople = new List<SelectListItem>();
        AvailableScopes = new List<SelectListItem>();
        AvailableCategories = new List<SelectListItem>();
    }

    [NopResourceDisplayName("Plugins.Misc.SalesCommissions.Rules.Fields.Salesperson")]
    public int SalespersonId { get; set; }
    public string SalespersonName { get; set; }

    /// <summary>
    /// Holds a CommissionRuleScope value as an int, and the validator compares it by casting that
    /// enum.
    /// </summary>
    [NopResourceDisplayName("Plugins.Misc.SalesCommissions.Rules.Fields.Scope")]
    public int ScopeId { get; set; }
    public string ScopeText { get; set; }
    public int EntityId { get; set; }
    public string EntityName { get; set; }

    /// <summary>
    /// Free text that is required only when the scope is Product.
    /// </summary>
    [NopResourceDisplayName("Plugins.Misc.SalesCommissions.Rules.Fields.Product")]
    public string ProductSkuOrId { get; set; }

    /// <summary>
    /// Must be above zero only when the scope is Category, so zero fails under that scope.
    /// </summary>
    [NopResourceDisplayName("Plugins.Misc.SalesCommissions.Rules.Fields.Category")]
    public int CategoryId { get; set; }

    [NopResourceDisplayName("Plugins.Misc.SalesCommissions.Rules.Fields.Percent")]
    public decimal Percent { get; set; }

    [NopResourceDisplayName("Plugins.Misc.SalesCommissions.Rules.Fields.Priority")]
    public int Priority { get; set; }

    [NopResourceDisplayName("Plugins.Misc.SalesCommissions.Rules.Fields.Active")]
    public bool Active { get; set; }

    public IList<SelectListItem> AvailableSalespeople { get; set; }
    public IList<SelectListItem> AvailableScopes { get; set; }
    public IList<SelectListItem> AvailableCategories { get; set; }
}
