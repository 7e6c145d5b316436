using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Plugin.Misc.SalesCommissions.Areas.Admin.Factories;
using Nop.Plugin.Misc.SalesCommissions.Areas.Admin.Models.Report;
using Nop.Plugin.Misc.SalesCommissions.Domain;
using Nop.Plugin.Misc.SalesCommissions.Infrastructure;
using Nop.Plugin.Misc.SalesCommissions.Licensing;
using Nop.Plugin.Misc.SalesCommissions.Services;
using Nop.Services.Helpers;
using Nop.Web.Framework;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc.Filters;

namespace Nop.Plugin.Misc.SalesCommissions.Areas.Admin.Controllers;

/// <summary>
/// Admin controller for the commission statement report at /Admin/CommissionReport.
/// Handles report page rendering, data list, totals, and CSV/PDF export.
/// </summary>
[Area(AreaNames.ADMIN)]
[AuthorizeAdmin]
[AutoValidateAntiforgeryToken]
public class CommissionReportController : BasePluginController
{
    #region Fields

    private readonly ICommissionExportService _exportService;
    private readonly IDateTimeHelper _dateTimeHelper;
    private readonly ISalesCommissionsLicenseService _licenseService;
    private readonly ISalesCommissionsModelFactory _modelFactory;
    private readonly IStoreContext _storeContext;

    #endregion

    #region Ctor

    /// <summary>
    /// Initializes a new instance of <see cref="CommissionReportController"/>.
    /// </summary>
    /// <param name="exportService">Service for building export data sources.</param>
    /// <param name="dateTimeHelper">Helper for timezone conversion.</param>
    /// <param name="licenseService">License service for the trial watermark check.</param>
    /// <param name="modelFactory">Factory for building view models.</param>
    /// <param name="storeContext">Store context for the active store scope.</param>
    public CommissionReportController(ICommissionExportService exportService,
        IDateTimeHelper dateTimeHelper,
        ISalesCommissionsLicenseService licenseService,
        ISalesCommissionsModelFactory modelFactory,
        IStoreContext storeContext)
    {
        _exportService = exportService;
        _dateTimeHelper = dateTimeHelper;
        _licenseService = licenseService;
        _modelFactory = modelFactory;
        _storeContext = storeContext;
    }

    #endregion

    #region Private helpers

    /// <summary>
    /// Converts nullable admin date-range picks to a UTC window covering the full
    /// selected days in the store time zone. Returns null bounds when unset.
    /// </summary>
    private async Task<(DateTime? FromUtc, DateTime? ToUtc)> ResolveDateRangeAsync(DateTime? start, DateTime? end)
    {
        // Both bounds use the current store time zone so the exported range matches the days shown
        // in the admin date pickers.
        var tz = await _dateTimeHelper.GetCurrentTimeZoneAsync();
        return (
            start.HasValue ? _dateTimeHelper.ConvertToUtcTime(start.Value, tz) : null,
            end.HasValue ? _dateTimeHelper.ConvertToUtcTime(end.Value.AddDays(1).AddSeconds(-1), tz) : null);
    }

    #endregion

    #region Public methods

    /// <summary>
    /// Renders the commission report page.
    /// GET /Admin/CommissionReport
    /// </summary>
    /// <returns>A task that returns the view result.</returns>
    [CheckPermission(SalesCommissionsPermissionConfigManager.VIEW_REPORTS)]
    public virtual async Task<IActionResult> Index()
    {
        var model = await _modelFactory.PrepareReportSearchModelAsync(new CommissionReportSearchModel());
        // The banner check uses the active store scope, so the result can differ between stores in
        // a multi-store setup.
        var storeId = await _storeContext.GetActiveStoreScopeConfigurationAsync();
        model.ShowDemoBanner = await _licenseService.IsTrialWatermarkRequiredAsync(storeId);
        return View(SalesCommissionsDefaults.AdminView("CommissionReport", "Index"), model);
    }

    /// <summary>
    /// Returns a page of commission statement rows as JSON for the list page grid.
    /// POST /Admin/CommissionReport/List
    /// </summary>
    /// <param name="searchModel">The search model with filter and paging parameters.</param>
    /// <returns>A task that returns the JSON result.</returns>
    [HttpPost]
    [CheckPermission(SalesCommissionsPermissionConfigManager.VIEW_REPORTS)]
    public virtual async Task<IActionResult> List(CommissionReportSearchModel searchModel)
    {
        var model = await _modelFactory.PrepareReportListModelAsync(searchModel);
        return Json(model);
    }

    /// <summary>
    /// Returns aggregated totals for the current filter set as JSON.
    /// POST /Admin/CommissionReport/Totals
    /// </summary>
    /// <param name="searchModel">The filter parameters.</param>
    /// <returns>A task that returns the JSON result.</returns>
    [HttpPost]
    [CheckPermission(SalesCommissionsPermissionConfigManager.VIEW_REPORTS)]
    public virtual async Task<IActionResult> Totals(CommissionReportSearchModel searchModel)
    {
        var model = await _modelFactory.PrepareTotalsModelAsync(searchModel);
        return Json(model);
    }

    /// <summary>
    /// Exports the current filter set as a CSV file download.
    /// POST /Admin/CommissionReport/ExportCsv
    /// </summary>
    /// <param name="searchModel">The filter parameters.</param>
    /// <returns>A task that returns a file result with the CSV bytes.</returns>
    [HttpPost]
    [CheckPermission(SalesCommissionsPermissionConfigManager.VIEW_REPORTS)]
    public virtual async Task<IActionResult> ExportCsv(CommissionReportSearchModel searchModel)
    {
        var (fromUtc, toUtc) = await ResolveDateRangeAsync(searchModel.SearchStartDate, searchModel.SearchEndDate);
        // A status id of zero or less means no status filter; any positive id is cast straight to
        // CommissionStatus without a range check.
        var status = searchModel.SearchStatusId > 0
            ? (CommissionStatus?)searchModel.SearchStatusId
            : null;
        // The second argument is passed as zero, matching the payout controller's draft creation
        // call.
        var source = await _exportService.BuildStatementAsync(
            searchModel.SearchSalespersonId, 0, status, fromUtc, toUtc);

        var bytes = _exportService.ExportCsv(source);
        // The date in the file name is the UTC export date, not the filtered period, so it may
        // differ from the store's local date near midnight.
        return File(bytes, "text/csv", $"commissions_{DateTime.UtcNow:yyyyMMdd}.csv");
    }

    /// <summary>
    /// Exports the current filter set as a PDF file download.
    /// POST /Admin/CommissionReport/ExportPdf
    /// </summary>
    /// <param name="searchModel">The filter parameters.</param>
    /// <returns>A task that returns a file result with the PDF bytes.</returns>
    [HttpPost]
    [CheckPermission(SalesCommissionsPermissionConfigManager.VIEW_REPORTS)]
    public virtual async Task<IActionResult> ExportPdf(CommissionReportSearchModel searchModel)
    {
        var (fromUtc, toUtc) = await ResolveDateRangeAsync(searchModel.SearchStartDate, searchModel.SearchEndDate);
        // The filter is rebuilt the same way as the CSV export so both formats contain the same
        // rows for one search.
        var status = searchModel.SearchStatusId > 0
            ? (CommissionStatus?)searchModel.SearchStatusId
            : null;
        var source = await _exportService.BuildStatementAsync(
            searchModel.SearchSalespersonId, 0, status, fromUtc, toUtc);

        var bytes = _exportService.ExportPdf(source);
        return File(bytes, "application/pdf", $"commissions_{DateTime.UtcNow:yyyyMMdd}.pdf");
    }

    #endregion
}
