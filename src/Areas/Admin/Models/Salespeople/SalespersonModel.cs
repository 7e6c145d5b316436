/*
 * Holds one salesperson record for the admin pages: the linked customer, display name, store, an
 * optional default commission percent, an affiliate id and the default-for-store and active flags.
 * The attributes tie each field to a localized label, and SalespersonValidator checks the
 * customer, percent and affiliate values before they are accepted. The two select lists carry
 * store and affiliate options for the form.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace Nop.Plugin.Misc.SalesCommissions.Areas.Admin.Models.Salespeople;

public record SalespersonModel : BaseNopEntityModel
{
    /// <summary>
    /// Both option lists start empty, so they are never null before something fills them and a view
    /// can enumerate them safely.
    /// </summary>
    public SalespersonModel()
    {
        AvailableStores = new List<SelectListItem>();
        AvailableAffiliates = new List<SelectListItem>();
    }

    [NopResourceDisplayName("Plugins.Misc.SalesCommissions.Salespeople.Fields.Customer")]
    public int CustomerId { get; set; }

    /// <summary>
    /// Uses the same resource label as CustomerId, so the id and the readable name show under one
    /// caption.
    /// </summary>
    [NopResourceDisplayName("Plugins.Misc.SalesCommissions.Salespeople.Fields.Customer")]
    public string CustomerName { get; set; }

    [NopResourceDisplayName("Plugins.Misc.SalesCommissions.Salespeople.Fields.CustomerEmail")]
    public string CustomerEmail { get; set; }

    [NopResourceDisplayName("Plugins.Misc.SalesCommissions.Salespeople.Fields.DisplayName")]
    public string DisplayName { get; set; }

    [NopResourceDisplayName("Plugins.Misc.SalesCommissions.Salespeople.Fields.Store")]
    public int StoreId { get; set; }

    public string StoreName { get; set; }

    /// <summary>
    /// Null means no value was entered and skips the validator's range check; any value present
    /// must lie between 0 and 100 inclusive.
    /// </summary>
    [NopResourceDisplayName("Plugins.Misc.SalesCommissions.Salespeople.Fields.DefaultCommissionPercent")]
    [UIHint("DecimalNullable")]
    public decimal? DefaultCommissionPercent { get; set; }

    public string EffectiveRateText { get; set; }

    [NopResourceDisplayName("Plugins.Misc.SalesCommissions.Salespeople.Fields.Affiliate")]
    public int AffiliateId { get; set; }

    [NopResourceDisplayName("Plugins.Misc.SalesCommissions.Salespeople.Fields.IsDefaultForStore")]
    public bool IsDefaultForStore { get; set; }

    [NopResourceDisplayName("Plugins.Misc.SalesCommissions.Salespeople.Fields.Active")]
    public bool Active { get; set; }

    [NopResourceDisplayName("Plugins.Misc.SalesCommissions.Salespeople.Fields.CreatedOn")]
    public DateTime CreatedOn { get; set; }

    public IList<SelectListItem> AvailableStores { get; set; }
    public IList<SelectListItem> AvailableAffiliates { get; set; }
}
