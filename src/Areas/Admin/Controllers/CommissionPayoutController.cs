using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Plugin.Misc.SalesCommissions.Areas.Admin.Factories;
using Nop.Plugin.Misc.SalesCommissions.Areas.Admin.Models.Payouts;
using Nop.Plugin.Misc.SalesCommissions.Infrastructure;
using Nop.Plugin.Misc.SalesCommissions.Services;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Web.Framework;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc.Filters;

namespace Nop.Plugin.Misc.SalesCommissions.Areas.Admin.Controllers;

/// <summary>
/// Admin controller for managing commission payouts at /Admin/CommissionPayout.
/// Handles listing payouts, generating drafts, marking paid, voiding, and exporting PDF/CSV.
/// </summary>
[Area(AreaNames.ADMIN)]
[AuthorizeAdmin]
[AutoValidateAntiforgeryToken]
public class CommissionPayoutController : BasePluginController
{
    #region Fields

    private readonly ICommissionExportService _exportService;
    private readonly ICommissionPayoutService _payoutService;
    private readonly IDateTimeHelper _dateTimeHelper;
    private readonly ILocalizationService _localizationService;
    private readonly INotificationService _notificationService;
    private readonly ISalesCommissionsModelFactory _modelFactory;
    private readonly IWorkContext _workContext;

    #endregion

    #region Ctor

    /// <summary>
    /// Initializes a new instance of <see cref="CommissionPayoutController"/>.
    /// </summary>
    /// <param name="exportService">Service for building export data sources.</param>
    /// <param name="payoutService">Service for payout lifecycle management.</param>
    /// <param name="dateTimeHelper">Helper for timezone conversion.</param>
    /// <param name="localizationService">Localization service.</param>
    /// <param name="notificationService">Notification service for admin UI messages.</param>
    /// <param name="modelFactory">Factory for building view models.</param>
    /// <param name="workContext">Work context for the current user.</param>
    public CommissionPayoutController(ICommissionExportService exportService,
        ICommissionPayoutService payoutService,
        IDateTimeHelper dateTimeHelper,
        ILocalizationService localizationService,
        INotificationService notificationService,
        ISalesCommissionsModelFactory modelFactory,
        IWorkContext workContext)
    {
        _exportService = exportService;
        _payoutService = payoutService;
        _dateTimeHelper = dateTimeHelper;
        _localizationService = localizationService;
        _notificationService = notificationService;
        _modelFactory = modelFactory;
        _workContext = workContext;
    }

    #endregion

    #region Private helpers

    /// <summary>
    /// Converts admin date-range picks to a UTC window covering the full
    /// selected days in the store time zone.
    /// </summary>
    private async Task<(DateTime FromUtc, DateTime ToUtc)> ResolvePeriodAsync(DateTime start, DateTime end)
    {
        // The store time zone is read once so both bounds convert with the same offset rules.
        var tz = await _dateTimeHelper.GetCurrentTimeZoneAsync();
        // The end day is pushed to its last second, so a pick of 1 to 31 March covers 1 March
        // 00:00:00 through 31 March 23:59:59 local time before conversion to UTC.
        return (
            _dateTimeHelper.ConvertToUtcTime(start, tz),
            _dateTimeHelper.ConvertToUtcTime(end.AddDays(1).AddSeconds(-1), tz));
    }

    #endregion

    #region Public methods

    /// <summary>
    /// Renders the payout list page.
    /// GET /Admin/CommissionPayout/List
    /// </summary>
    /// <returns>A task that returns the view result.</returns>
    [CheckPermission(SalesCommissionsPermissionConfigManager.MANAGE_PAYOUTS)]
    public virtual async Task<IActionResult> List()
    {
        var model = await _modelFactory.PreparePayoutSearchModelAsync(new CommissionPayoutSearchModel());
        return View(SalesCommissionsDefaults.AdminView("CommissionPayout", "List"), model);
    }

    /// <summary>
    /// Returns a page of payout records as JSON for the list page grid.
    /// POST /Admin/CommissionPayout/List
    /// </summary>
    /// <param name="searchModel">The search model with grid parameters.</param>
    /// <returns>A task that returns the JSON result.</returns>
    [HttpPost]
    [CheckPermission(SalesCommissionsPermissionConfigManager.MANAGE_PAYOUTS)]
    public virtual async Task<IActionResult> List(CommissionPayoutSearchModel searchModel)
    {
        var model = await _modelFactory.PreparePayoutListModelAsync(searchModel);
        return Json(model);
    }

    /// <summary>
    /// Renders the create payout page.
    /// GET /Admin/CommissionPayout/Create
    /// </summary>
    /// <returns>A task that returns the view result.</returns>
    [CheckPermission(SalesCommissionsPermissionConfigManager.MANAGE_PAYOUTS)]
    public virtual async Task<IActionResult> Create()
    {
        var model = await _modelFactory.PreparePayoutCreateModelAsync(new PayoutCreateModel(), false);
        return View(SalesCommissionsDefaults.AdminView("CommissionPayout", "Create"), model);
    }

    /// <summary>
    /// Previews the unpaid statement for the selection without creating a payout.
    /// POST /Admin/CommissionPayout/Create (preview)
    /// </summary>
    /// <param name="model">The selection inputs.</param>
    /// <returns>A task that returns the view result.</returns>
    [HttpPost]
    [FormValueRequired("preview")]
    [CheckPermission(SalesCommissionsPermissionConfigManager.MANAGE_PAYOUTS)]
    public virtual async Task<IActionResult> Create(PayoutCreateModel model)
    {
        // A salesperson id of zero or less, or either period bound left empty, cannot be
        // previewed; the error makes ModelState invalid, so the factory skips building the
        // statement.
        if (model.SalespersonId <= 0 || !model.PeriodStart.HasValue || !model.PeriodEnd.HasValue)
        {
            ModelState.AddModelError(string.Empty,
                await _localizationService.GetResourceAsync("Plugins.Misc.SalesCommissions.Payouts.Create.MissingInputs"));
        }

        // ModelState.IsValid is false when the missing-inputs error was added above.
        model = await _modelFactory.PreparePayoutCreateModelAsync(model, ModelState.IsValid);
        return View(SalesCommissionsDefaults.AdminView("CommissionPayout", "Create"), model);
    }

    /// <summary>
    /// Creates the draft payout and redirects to its edit page.
    /// POST /Admin/CommissionPayout/Create (confirm-create)
    /// </summary>
    /// <param name="model">The selection inputs.</param>
    /// <returns>A task that returns the redirect result.</returns>
    [HttpPost]
    [ActionName("Create")]
    [FormValueRequired("confirm-create")]
    [CheckPermission(SalesCommissionsPermissionConfigManager.MANAGE_PAYOUTS)]
    public virtual async Task<IActionResult> CreateConfirmed(PayoutCreateModel model)
    {
        // Confirming with incomplete inputs sends the user back to an empty create page instead of
        // creating a payout.
        if (model.SalespersonId <= 0 || !model.PeriodStart.HasValue || !model.PeriodEnd.HasValue)
        {
            return RedirectToAction("Create");
        }

        // Create the draft that Mark Paid, Void, PDF, and CSV all act on.
        var (fromUtc, toUtc) = await ResolvePeriodAsync(model.PeriodStart.Value, model.PeriodEnd.Value);
        // The second argument is passed as zero here, the same value the report exports pass in
        // that position.
        var payout = await _payoutService.CreateDraftAsync(model.SalespersonId,
            0,
            fromUtc,
            toUtc,
            (await _workContext.GetCurrentCustomerAsync()).Id);

        // A null result means the service found nothing to settle for the salesperson and period,
        // so no draft exists to open.
        if (payout is null)
        {
            _notificationService.WarningNotification(
                await _localizationService.GetResourceAsync("Plugins.Misc.SalesCommissions.Payouts.Create.NothingToSettle"));
            return RedirectToAction("Create");
        }

        _notificationService.SuccessNotification(
            await _localizationService.GetResourceAsync("Plugins.Misc.SalesCommissions.Payouts.Created"));
        // After creation the user lands on the new draft, where it can be marked paid, voided or
        // exported.
        return RedirectToAction("Edit", new { id = payout.Id });
    }

    /// <summary>
    /// Renders the edit payout page for the specified record.
    /// GET /Admin/CommissionPayout/Edit/{id}
    /// </summary>
    /// <param name="id">The payout identifier.</param>
    /// <returns>A task that returns the view result.</returns>
    [CheckPermission(SalesCommissionsPermissionConfigManager.MANAGE_PAYOUTS)]
    public virtual async Task<IActionResult> Edit(int id)
    {
        var payout = await _payoutService.GetPayoutByIdAsync(id);
        // An unknown id returns to the list instead of an error page; Mark Paid, Void and both
        // exports follow the same rule.
        if (payout is null)
        {
            return RedirectToAction("List");
        }

        var model = await _modelFactory.PreparePayoutModelAsync(payout);
        return View(SalesCommissionsDefaults.AdminView("CommissionPayout", "Edit"), model);
    }

    /// <summary>
    /// Marks the specified draft payout as Paid.
    /// POST /Admin/CommissionPayout/MarkPaid/{id}
    /// </summary>
    /// <param name="id">The payout identifier.</param>
    /// <param name="reference">Optional payment reference.</param>
    /// <returns>A task that returns the redirect result.</returns>
    [HttpPost]
    [CheckPermission(SalesCommissionsPermissionConfigManager.MANAGE_PAYOUTS)]
    public virtual async Task<IActionResult> MarkPaid(int id, string reference)
    {
        var payout = await _payoutService.GetPayoutByIdAsync(id);
        if (payout is null)
        {
            return RedirectToAction("List");
        }

        // The reference is trimmed before saving; a null reference stays null.
        if (await _payoutService.MarkPaidAsync(payout, reference?.Trim()))
        {
            _notificationService.SuccessNotification(
                await _localizationService.GetResourceAsync("Plugins.Misc.SalesCommissions.Payouts.Paid"));
        }
        else
        {
            // A false result is reported as the payout not being a draft, so only drafts can be
            // marked paid.
            _notificationService.ErrorNotification(
                await _localizationService.GetResourceAsync("Plugins.Misc.SalesCommissions.Payouts.NotDraft"));
        }

        // Both outcomes return to the same edit page so the notification shows next to the
        // payout's current state.
        return RedirectToAction("Edit", new { id });
    }

    /// <summary>
    /// Voids the specified draft payout and reopens its commissions.
    /// POST /Admin/CommissionPayout/Void/{id}
    /// </summary>
    /// <param name="id">The payout identifier.</param>
    /// <returns>A task that returns the redirect result.</returns>
    [HttpPost]
    [CheckPermission(SalesCommissionsPermissionConfigManager.MANAGE_PAYOUTS)]
    public virtual async Task<IActionResult> Void(int id)
    {
        var payout = await _payoutService.GetPayoutByIdAsync(id);
        if (payout is null)
        {
            return RedirectToAction("List");
        }

        // Voiding also returns false for a payout that is not a draft, reported with the same
        // message as Mark Paid.
        if (await _payoutService.VoidAsync(payout))
        {
            _notificationService.SuccessNotification(
                await _localizationService.GetResourceAsync("Plugins.Misc.SalesCommissions.Payouts.Voided"));
        }
        else
        {
            _notificationService.ErrorNotification(
                await _localizationService.GetResourceAsync("Plugins.Misc.SalesCommissions.Payouts.NotDraft"));
        }

        return RedirectToAction("Edit", new { id });
    }

    /// <summary>
    /// Exports the settled statement of the specified payout as a PDF file.
    /// GET /Admin/CommissionPayout/ExportPdf/{id}
    /// </summary>
    /// <param name="id">The payout identifier.</param>
    /// <returns>A task that returns the file result.</returns>
    [CheckPermission(SalesCommissionsPermissionConfigManager.MANAGE_PAYOUTS)]
    public virtual async Task<IActionResult> ExportPdf(int id)
    {
        var payout = await _payoutService.GetPayoutByIdAsync(id);
        if (payout is null)
        {
            return RedirectToAction("List");
        }

        // The statement is built from the payout record itself, not from the report filters.
        var source = await _exportService.BuildPayoutStatementAsync(payout);
        var bytes = _exportService.ExportPdf(source);
        // The file name carries the payout id, so repeated exports of one payout share a name.
        return File(bytes, "application/pdf", $"payout_{payout.Id}.pdf");
    }

    /// <summary>
    /// Exports the settled statement of the specified payout as a CSV file.
    /// GET /Admin/CommissionPayout/ExportCsv/{id}
    /// </summary>
    /// <param name="id">The payout identifier.</param>
    /// <returns>A task that returns the file result.</returns>
    [CheckPermission(SalesCommissionsPermissionConfigManager.MANAGE_PAYOUTS)]
    public virtual async Task<IActionResult> ExportCsv(int id)
    {
        var payout = await _payoutService.GetPayoutByIdAsync(id);
        if (payout is null)
        {
            return RedirectToAction("List");
        }

        var source = await _exportService.BuildPayoutStatementAsync(payout);
        var bytes = _exportService.ExportCsv(source);
        return File(bytes, "text/csv", $"payout_{payout.Id}.csv");
    }

    #endregion
}
