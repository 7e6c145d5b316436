/*
 * Holds the input for creating a payout: a chosen salesperson and a date range that may be left
 * empty. It also carries a Previewed flag, preview figures (a count plus net, adjustment and total
 * texts) and the salesperson options for the dropdown.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace Nop.Plugin.Misc.SalesCommissions.Areas.Admin.Models.Payouts;

/// <summary>
/// Represents a create model
/// </summary>
public record PayoutCreateModel : BaseNopModel
{
    #region Ctor

    public PayoutCreateModel()
    {
        // Only the salesperson list is initialised here; the preview texts stay null until
        // something assigns them.
        AvailableSalespeople = new List<SelectListItem>();
    }

    #endregion

    #region Properties

    [NopResourceDisplayName("Plugins.Misc.SalesCommissions.Payouts.Create.Salesperson")]
    public int SalespersonId { get; set; }

    /// <summary>
    /// Nullable so an empty date field binds to null instead of failing; the DateNullable hint
    /// selects the editor template of that name.
    /// </summary>
    [NopResourceDisplayName("Plugins.Misc.SalesCommissions.Payouts.Create.PeriodStart")]
    [UIHint("DateNullable")]
    public DateTime? PeriodStart { get; set; }

    [NopResourceDisplayName("Plugins.Misc.SalesCommissions.Payouts.Create.PeriodEnd")]
    [UIHint("DateNullable")]
    public DateTime? PeriodEnd { get; set; }

    public bool Previewed { get; set; }
    
    /// <summary>
    /// PreviewCount stays 0 until assigned.
    /// </summary>
    public int PreviewCount { get; set; }
    
    public string PreviewNetText { get; set; }
    
    public string PreviewAdjustmentsText { get; set; }

    public string PreviewTotalText { get; set; }

    public IList<SelectListItem> AvailableSalespeople { get; set; }

    #endregion
}
