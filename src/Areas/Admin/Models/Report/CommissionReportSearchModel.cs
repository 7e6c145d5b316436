/*
 * Carries the report's filter values posted from the admin search panel, along with the option
 * lists that fill its salesperson and status dropdowns.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace Nop.Plugin.Misc.SalesCommissions.Areas.Admin.Models.Report;

/// <summary>Search panel model for the report: salesperson filter, status filter, date range.</summary>
public record CommissionReportSearchModel : BaseSearchModel
{
    /// <summary>
    /// Both option lists start empty rather than null, so a view can enumerate them before any
    /// options are added.
    /// </summary>
    public CommissionReportSearchModel()
    {
        AvailableSalespeople = new List<SelectListItem>();
        AvailableStatuses = new List<SelectListItem>();
    }

    [NopResourceDisplayName("Plugins.Misc.SalesCommissions.Report.SearchSalesperson")]
    public int SearchSalespersonId { get; set; }

    [NopResourceDisplayName("Plugins.Misc.SalesCommissions.Report.SearchStatus")]
    public int SearchStatusId { get; set; }

    /// <summary>
    /// The UIHint picks the DateNullable editor template; the property is nullable so either end of
    /// the date range can be left blank.
    /// </summary>
    [NopResourceDisplayName("Plugins.Misc.SalesCommissions.Report.SearchStartDate")]
    [UIHint("DateNullable")]
    public DateTime? SearchStartDate { get; set; }

    [NopResourceDisplayName("Plugins.Misc.SalesCommissions.Report.SearchEndDate")]
    [UIHint("DateNullable")]
    public DateTime? SearchEndDate { get; set; }

    public IList<SelectListItem> AvailableSalespeople { get; set; }

    public IList<SelectListItem> AvailableStatuses { get; set; }

    public bool ShowDemoBanner { get; set; }
}
