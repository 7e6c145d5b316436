/*
 * Wraps a paged list of role commission rows for the admin grid.
 */
using Nop.Web.Framework.Models;

namespace Nop.Plugin.Misc.SalesCommissions.Areas.Admin.Models.RoleCommissions;

public record RoleCommissionListModel : BasePagedListModel<RoleCommissionModel>
{
}
