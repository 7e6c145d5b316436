/*
 * Carries one page of OrderCommissionModel rows, adding no members to the base paged list.
 */
using Nop.Web.Framework.Models;

namespace Nop.Plugin.Misc.SalesCommissions.Areas.Admin.Models.Report;

public record CommissionReportListModel : BasePagedListModel<OrderCommissionModel>
{
}
