/*
 * Carries the filters for the admin payouts list search, a salesperson id and a status id. It also
 * holds the option lists that fill the two dropdowns, and a HasAny flag.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace Nop.Plugin.Misc.SalesCommissions.Areas.Admin.Models.Payouts;

/// <summary>
/// Represents a search model
/// </summary>
public record CommissionPayoutSearchModel : BaseSearchModel
{
    #region Ctor

    public CommissionPayoutSearchModel()
    {
        // Both option lists start empty but non-null, so a dropdown shows no choices until they
        // are filled.
        AvailableSalespeople = new List<SelectListItem>();
        AvailableStatuses = new List<SelectListItem>();
    }

    #endregion

    #region Properties

    /// <summary>
    /// If the field is not bound, both search ids keep the int default of 0.
    /// </summary>
    [NopResourceDisplayName("Plugins.Misc.SalesCommissions.Payouts.List.SearchSalesperson")]
    public int SearchSalespersonId { get; set; }

    [NopResourceDisplayName("Plugins.Misc.SalesCommissions.Payouts.List.SearchStatus")]
    public int SearchStatusId { get; set; }

    public IList<SelectListItem> AvailableSalespeople { get; set; }
    public IList<SelectListItem> AvailableStatuses { get; set; }

    public bool HasAny { get; set; }

    #endregion
}
