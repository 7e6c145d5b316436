/*
 * Carries one customer role's commission settings between the admin views and controllers: the
 * chosen role, its percent, priority and active flag, plus the role options for a dropdown. Field
 * labels come from localized resource keys through the display attributes.
 */
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace Nop.Plugin.Misc.SalesCommissions.Areas.Admin.Models.RoleCommissions;

public record RoleCommissionModel : BaseNopEntityModel
{
    public RoleCommissionModel()
    {
        // Starting with an empty list keeps views from meeting a null role list.
        AvailableRoles = new List<SelectListItem>();
    }

    [NopResourceDisplayName("Plugins.Misc.SalesCommissions.RoleCommissions.Fields.Role")]
    public int CustomerRoleId { get; set; }
    public string CustomerRoleName { get; set; }

    [NopResourceDisplayName("Plugins.Misc.SalesCommissions.RoleCommissions.Fields.Percent")]
    public decimal Percent { get; set; }

    [NopResourceDisplayName("Plugins.Misc.SalesCommissions.RoleCommissions.Fields.Priority")]
    public int Priority { get; set; }

    [NopResourceDisplayName("Plugins.Misc.SalesCommissions.RoleCommissions.Fields.Active")]
    public bool Active { get; set; }

    public IList<SelectListItem> AvailableRoles { get; set; }
}
