using Nop.Web.Framework.Models;

namespace Nop.Plugin.Misc.SalesCommissions.Areas.Admin.Models.RoleCommissions;

/// <summary>
/// Role commission search model.
/// </summary>
public record RoleCommissionSearchModel : BaseSearchModel
{
    /// <summary>
    /// Set by code not shown; nothing here derives it from search results.
    /// </summary>
    public bool HasAny { get; set; }
}
