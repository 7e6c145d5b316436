using Nop.Plugin.Misc.SalesCommissions.Areas.Admin.Models.OrderPanel;
using Nop.Plugin.Misc.SalesCommissions.Areas.Admin.Models.Payouts;
using Nop.Plugin.Misc.SalesCommissions.Areas.Admin.Models.Report;
using Nop.Plugin.Misc.SalesCommissions.Areas.Admin.Models.RoleCommissions;
using Nop.Plugin.Misc.SalesCommissions.Areas.Admin.Models.Rules;
using Nop.Plugin.Misc.SalesCommissions.Areas.Admin.Models.Salespeople;
using Nop.Plugin.Misc.SalesCommissions.Domain;

namespace Nop.Plugin.Misc.SalesCommissions.Areas.Admin.Factories;

/// <summary>
/// Builds view models for the SalesCommissions admin screens, keeping controllers thin.
/// </summary>
public interface ISalesCommissionsModelFactory
{
    /// <summary>
    /// Prepares the sales people search model.
    /// </summary>
    Task<SalespersonSearchModel> PrepareSalespersonSearchModelAsync(SalespersonSearchModel searchModel);

    /// <summary>
    /// Prepares a paged sales person list model.
    /// </summary>
    Task<SalespersonListModel> PrepareSalespersonListModelAsync(SalespersonSearchModel searchModel);

    /// <summary>
    /// Prepares a sales person model, optionally from an existing salesperson.
    /// </summary>
    Task<SalespersonModel> PrepareSalespersonModelAsync(SalespersonModel model, Salesperson salesperson);

    /// <summary>
    /// Searches registered customers for the profile form's autocomplete box.
    /// </summary>
    Task<IList<CustomerSearchItemModel>> SearchRegisteredCustomersAsync(string term);

    /// <summary>
    /// Prepares a role commission list model.
    /// </summary>
    Task<RoleCommissionListModel> PrepareRoleCommissionListModelAsync(RoleCommissionSearchModel searchModel);

    /// <summary>
    /// Prepares a role commission model, optionally from an existing role commission.
    /// </summary>
    Task<RoleCommissionModel> PrepareRoleCommissionModelAsync(RoleCommissionModel model, RoleCommission roleCommission = null);

    /// <summary>
    /// Prepares the rule search model.
    /// </summary>
    Task<CommissionRuleSearchModel> PrepareRuleSearchModelAsync(CommissionRuleSearchModel searchModel);

    /// <summary>
    /// Prepares a paged commission rule list model.
    /// </summary>
    Task<CommissionRuleListModel> PrepareRuleListModelAsync(CommissionRuleSearchModel searchModel);

    /// <summary>
    /// Prepares a commission rule model, optionally from an existing rule.
    /// </summary>
    Task<CommissionRuleModel> PrepareRuleModelAsync(CommissionRuleModel model, CommissionRule rule = null);

    /// <summary>
    /// Prepares the report search model.
    /// </summary>
    Task<CommissionReportSearchModel> PrepareReportSearchModelAsync(CommissionReportSearchModel searchModel);

    /// <summary>
    /// Prepares a paged commission report list model.
    /// </summary>
    Task<CommissionReportListModel> PrepareReportListModelAsync(CommissionReportSearchModel searchModel);

    /// <summary>
    /// Prepares the commission report totals strip model.
    /// </summary>
    Task<CommissionTotalsModel> PrepareTotalsModelAsync(CommissionReportSearchModel searchModel);

    /// <summary>
    /// Prepares the commission payout search model.
    /// </summary>
    Task<CommissionPayoutSearchModel> PreparePayoutSearchModelAsync(CommissionPayoutSearchModel searchModel);

    /// <summary>
    /// Prepares a paged commission payout list model.
    /// </summary>
    Task<CommissionPayoutListModel> PreparePayoutListModelAsync(CommissionPayoutSearchModel searchModel);

    /// <summary>
    /// Prepares a commission payout view model from a payout entity.
    /// </summary>
    Task<CommissionPayoutModel> PreparePayoutModelAsync(CommissionPayout payout);

    /// <summary>
    /// Prepares the payout creation model, optionally computing the preview totals.
    /// </summary>
    Task<PayoutCreateModel> PreparePayoutCreateModelAsync(PayoutCreateModel model, bool computePreview);

    /// <summary>
    /// Prepares the order commission panel model for one order.
    /// </summary>
    Task<OrderCommissionPanelModel> PrepareOrderPanelModelAsync(int orderId);
}
