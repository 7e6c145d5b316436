/*
 * Paged grid result whose rows are salesperson models, built on the framework's paged-list base.
 */
using Nop.Web.Framework.Models;

namespace Nop.Plugin.Misc.SalesCommissions.Areas.Admin.Models.Salespeople;

public record SalespersonListModel : BasePagedListModel<SalespersonModel>
{
}
