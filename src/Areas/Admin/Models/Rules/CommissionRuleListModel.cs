/*
 * Wraps a paged list of commission rule rows for the admin grid.
 */
using Nop.Web.Framework.Models;

namespace Nop.Plugin.Misc.SalesCommissions.Areas.Admin.Models.Rules;

public record CommissionRuleListModel : BasePagedListModel<CommissionRuleModel>
{
}
