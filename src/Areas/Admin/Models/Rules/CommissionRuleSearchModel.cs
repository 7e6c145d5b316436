/*
 * Holds the admin rule list's filters, a salesperson id and a scope id, plus their dropdown
 * options. Both option lists start empty, so the view never iterates a null list.
 */
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace Nop.Plugin.Misc.SalesCommissions.Areas.Admin.Models.Rules;

public record CommissionRuleSearchModel : BaseSearchModel
{
    /// <summary>
    /// Only the salesperson and scope lists are created here, because this model has no category
    /// filter.
    /// </summary>
    public CommissionRuleSearchModel()
    {
        AvailableSalespeople = new List<SelectListItem>();
        AvailableScopes = new List<SelectListItem>();
    }

    [NopResourceDisplayName("Plugins.Misc.SalesCommissions.Rules.List.SearchSalesperson")]
    public int SearchSalespersonId { get; set; }

    [NopResourceDisplayName("Plugins.Misc.SalesCommissions.Rules.List.SearchScope")]
    public int SearchScopeId { get; set; }

    public IList<SelectListItem> AvailableSalespeople { get; set; }
    public IList<SelectListItem> AvailableScopes { get; set; }

    public bool HasAny { get; set; }
}
