/*
 * Holds one row of the admin payouts list. It carries the salesperson, the covered period and the
 * total as both text and a decimal. It also holds status display values, a reference, the created
 * and paid times, and the order commissions that belong to the payout.
 */
using System;
using System.Collections.Generic;
using Nop.Plugin.Misc.SalesCommissions.Areas.Admin.Models.Report;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace Nop.Plugin.Misc.SalesCommissions.Areas.Admin.Models.Payouts;

/// <summary>
/// Represents a row in the payouts list
/// </summary>
public record CommissionPayoutModel : BaseNopEntityModel
{
    #region Ctor

    public CommissionPayoutModel()
    {
        // Starts Commissions as an empty list, so code that enumerates or adds to it on a new
        // model does not meet null.
        Commissions = new List<OrderCommissionModel>();
    }

    #endregion

    #region Properties

    public int SalespersonId { get; set; }

    public string SalespersonName { get; set; }

    [NopResourceDisplayName("Plugins.Misc.SalesCommissions.Payouts.Fields.PeriodStart")]
    public DateTime PeriodStart { get; set; }

    [NopResourceDisplayName("Plugins.Misc.SalesCommissions.Payouts.Fields.PeriodEnd")]
    public DateTime PeriodEnd { get; set; }

    public string TotalText { get; set; }

    public decimal TotalAmount { get; set; }

    public string StatusText { get; set; }

    public string StatusBadgeClass { get; set; }

    public int StatusId { get; set; }
    
    /// <summary>
    /// The display-name attribute still applies to Reference; the blank line between them does not
    /// detach it.
    /// </summary>
    [NopResourceDisplayName("Plugins.Misc.SalesCommissions.Payouts.Fields.Reference")]

    public string Reference { get; set; }
    
    /// <summary>
    /// Nullable, unlike CreatedOn, so a payout can exist with no paid time set.
    /// </summary>
    public DateTime? PaidOn { get; set; }

    public DateTime CreatedOn { get; set; }

    public IList<OrderCommissionModel> Commissions { get; set; }

    #endregion
}
