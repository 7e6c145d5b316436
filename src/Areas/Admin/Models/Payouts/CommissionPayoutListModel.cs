using Nop.Web.Framework.Models;

namespace Nop.Plugin.Misc.SalesCommissions.Areas.Admin.Models.Payouts;

/// <summary>Paged list of commission payouts.</summary>
public record CommissionPayoutListModel : BasePagedListModel<CommissionPayoutModel>;
