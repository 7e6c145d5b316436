/*
 * Search filters for the salesperson list: a name to match and a flag named HasAny.
 */
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace Nop.Plugin.Misc.SalesCommissions.Areas.Admin.Models.Salespeople;

public record SalespersonSearchModel : BaseSearchModel
{
    [NopResourceDisplayName("Plugins.Misc.SalesCommissions.Salespeople.List.SearchName")]
    public string SearchName { get; set; }

    public bool HasAny { get; set; }
}
