/*
 * Backs the admin configuration page for sales commissions. The GET Configure reads settings for
 * the active store scope, plus global-only fields and the license state, into one view model. The
 * POST Configure writes each setting back for that scope, either as a per-store value or by
 * dropping the store's own value, then clears the settings cache once. SaveLicense stores the key
 * globally, sends a heartbeat, re-reads the status and chooses a notification. Both POST actions
 * end by calling the GET Configure, so the page is always rebuilt from what was stored.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core;
using Nop.Plugin.Misc.SalesCommissions.Areas.Admin.Models.Configuration;
using Nop.Plugin.Misc.SalesCommissions.Domain;
using Nop.Plugin.Misc.SalesCommissions.Infrastructure;
using Nop.Plugin.Misc.SalesCommissions.Licensing;
using Nop.Services;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Web.Framework;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc.Filters;

namespace Nop.Plugin.Misc.SalesCommissions.Areas.Admin.Controllers;

/// <summary>
/// Every action runs in the admin area for admin users, and POST requests must carry a valid
/// antiforgery token.
/// </summary>
[Area(AreaNames.ADMIN)]
[AuthorizeAdmin]
[AutoValidateAntiforgeryToken]
public class SalesCommissionsConfigurationController : BasePluginController
{
    /// <summary>
    /// Used only by SaveLicense, to refresh the license state right after a new key is stored.
    /// </summary>
    private readonly ILicenseHeartbeatService _heartbeatService;
    private readonly ILocalizationService _localizationService;
    private readonly INotificationService _notificationService;
    /// <summary>
    /// Supplies license status and trial usage; SaveLicense drops its cached status before and
    /// after the heartbeat.
    /// </summary>
    private readonly ISalesCommissionsLicenseService _licenseService;
    private readonly ISettingService _settingService;
    /// <summary>
    /// Gives the active store scope id, where 0 means the all-stores scope, for scoped settings and
    /// trial usage.
    /// </summary>
    private readonly IStoreContext _storeContext;

    public SalesCommissionsConfigurationController(ILicenseHeartbeatService heartbeatService,
        ILocalizationService localizationService,
        INotificationService notificationService,
        ISalesCommissionsLicenseService licenseService,
        ISettingService settingService,
        IStoreContext storeContext)
    {
        _heartbeatService = heartbeatService;
        _localizationService = localizationService;
        _notificationService = notificationService;
        _licenseService = licenseService;
        _settingService = settingService;
        _storeContext = storeContext;
    }

    /// <summary>
    /// Copies license and trial state into the model and picks a localized status line; Configure
    /// calls it last, after the settings fields are filled.
    /// </summary>
    private async Task PopulateLicenseStatusAsync(ConfigurationModel model)
    {
        // License fields always live on the global settings row.
        var globalSettings = await _settingService.LoadSettingAsync<SalesCommissionsSettings>();
        model.LicenseKey = globalSettings.LicenseKey;
        model.PurchaseUrl = globalSettings.PurchaseUrl;

        var status = await _licenseService.GetStatusAsync();
        // Both flags must hold, so a status that is valid but has no signed license is not shown
        // as activated.
        model.LicenseActivated = status.HasSignedLicense && status.IsValid;
        model.LicenseInGracePeriod = status.IsInGracePeriod;
        model.LicenseIsExpired = status.IsExpired;
        model.LicenseIsDevelopmentHost = status.IsDevelopmentHost;
        model.LicenseEnforcementActive = status.IsEnforcementEnabled;
        model.LicenseHasSignedLicense = status.HasSignedLicense;
        model.LicenseCurrentHost = status.CurrentHost;
        model.LicensedTo = status.LicensedTo;
        // The pattern rejects both null and empty lists, leaving an empty string; for example,
        // domains a.com and b.com become "a.com, b.com".
        model.LicensedDomainsText = status.LicensedDomains is { Count: > 0 }
            ? string.Join(", ", status.LicensedDomains)
            : string.Empty;
        model.LicenseExpiresAtUtc = status.ExpiresAtUtc;
        model.LicenseIsPerpetual = status.IsPerpetual;
        model.OnlineStatus = status.OnlineStatus;
        model.OnlineObservation = status.IsOnlineObservation;

        // Trial usage is counted for the active store scope, while the key fields above are always
        // read from the global row.
        var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
        var (used, quota) = await _licenseService.GetTrialUsageAsync(storeScope);
        // For example, with enforcement on, an invalid key and a non-development host, the model
        // is flagged as trial; turning enforcement off clears the flag.
        model.IsTrial = status.IsEnforcementEnabled && !status.IsValid && !status.IsDevelopmentHost;
        model.TrialUsed = used;
        model.TrialQuota = quota;

        // An activated license needs no status line, so the lookup below is skipped.
        if (model.LicenseActivated)
        {
            model.LicenseStatusText = string.Empty;
            return;
        }

        // Arms are tested top to bottom and the first match wins, so an expired license on a
        // development host still gets the Development text. A signed license reaches WrongDomain
        // only when it is not expired and enforcement is on; with no signed license the text falls
        // through to TrialMode.
        var resourceKey = status switch
        {
            { IsDevelopmentHost: true } => "Plugins.Misc.SalesCommissions.License.Status.Development",
            { IsEnforcementEnabled: false } => "Plugins.Misc.SalesCommissions.License.Status.EnforcementOff",
            { IsExpired: true } => "Plugins.Misc.SalesCommissions.License.Status.Expired",
            { HasSignedLicense: true } => "Plugins.Misc.SalesCommissions.License.Status.WrongDomain",
            _ => "Plugins.Misc.SalesCommissions.License.Status.TrialMode"
        };

        // The localized text is used as a format string, and {0} is filled with the current host.
        model.LicenseStatusText = string.Format(
            await _localizationService.GetResourceAsync(resourceKey),
            status.CurrentHost);
    }

    [CheckPermission(SalesCommissionsPermissionConfigManager.CONFIGURATION)]
    public virtual async Task<IActionResult> Configure()
    {
        // With a store scope above 0, store-specific values are loaded where they exist; otherwise
        // the global values are used.
        var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
        var settings = await _settingService.LoadSettingAsync<SalesCommissionsSettings>(storeScope);
        // DeleteDataOnUninstall always lives on the global settings row,
        // regardless of store scope.
        var globalSettings = await _settingService.LoadSettingAsync<SalesCommissionsSettings>();

        // Enums are shown as int ids. The enum value passed to ToSelectListAsync only picks the
        // enum type to list, and the selected item comes from the id fields.
        var model = new ConfigurationModel
        {
            ActiveStoreScopeConfiguration = storeScope,
            AccrualTriggerId = (int)settings.AccrualTrigger,
            CommissionBasisId = (int)settings.CommissionBasis,
            IncludeShippingInBase = settings.IncludeShippingInBase,
            DeductOrderLevelDiscountProportionally = settings.DeductOrderLevelDiscountProportionally,
            AutoAttributeStoreDefault = settings.AutoAttributeStoreDefault,
            MapAffiliateToSalesperson = settings.MapAffiliateToSalesperson,
            ReverseOnCancellation = settings.ReverseOnCancellation,
            ReverseOnRefund = settings.ReverseOnRefund,
            PosCustomValueKey = settings.PosCustomValueKey,
            DeleteDataOnUninstall = globalSettings.DeleteDataOnUninstall,

            AvailableAccrualTriggers = (await AccrualTrigger.OnPaid.ToSelectListAsync(false, null, true)).ToList(),
            AvailableCommissionBases = (await CommissionBasis.LineSubtotalExclTax.ToSelectListAsync(false, null, true)).ToList()
        };

        // Override flags only mean something for a specific store; at scope 0 they keep their
        // default false.
        if (storeScope > 0)
        {
            // Each check asks whether the store has its own stored value for that property, which
            // ticks the override box in the form.
            model.AccrualTriggerId_OverrideForStore = await _settingService.SettingExistsAsync(settings, s => s.AccrualTrigger, storeScope);
            model.CommissionBasisId_OverrideForStore = await _settingService.SettingExistsAsync(settings, s => s.CommissionBasis, storeScope);
            model.IncludeShippingInBase_OverrideForStore = await _settingService.SettingExistsAsync(settings, s => s.IncludeShippingInBase, storeScope);
            model.DeductOrderLevelDiscountProportionally_OverrideForStore = await _settingService.SettingExistsAsync(settings, s => s.DeductOrderLevelDiscountProportionally, storeScope);
            model.AutoAttributeStoreDefault_OverrideForStore = await _settingService.SettingExistsAsync(settings, s => s.AutoAttributeStoreDefault, storeScope);
            model.MapAffiliateToSalesperson_OverrideForStore = await _settingService.SettingExistsAsync(settings, s => s.MapAffiliateToSalesperson, storeScope);
            model.ReverseOnCancellation_OverrideForStore = await _settingService.SettingExistsAsync(settings, s => s.ReverseOnCancellation, storeScope);
            model.ReverseOnRefund_OverrideForStore = await _settingService.SettingExistsAsync(settings, s => s.ReverseOnRefund, storeScope);
            model.PosCustomValueKey_OverrideForStore = await _settingService.SettingExistsAsync(settings, s => s.PosCustomValueKey, storeScope);
        }

        // This also runs when the POST actions re-render the page, so the license state shown is
        // always current.
        await PopulateLicenseStatusAsync(model);

        return View(SalesCommissionsDefaults.AdminView("SalesCommissionsConfiguration", "Configure"), model);
    }

    [HttpPost]
    [CheckPermission(SalesCommissionsPermissionConfigManager.CONFIGURATION)]
    public virtual async Task<IActionResult> Configure(ConfigurationModel model)
    {
        // Nothing is saved; the form is rebuilt from the stored settings instead of the posted
        // values.
        if (!ModelState.IsValid)
            return await Configure();

        var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
        var settings = await _settingService.LoadSettingAsync<SalesCommissionsSettings>(storeScope);

        settings.AccrualTrigger = (AccrualTrigger)model.AccrualTriggerId;
        settings.CommissionBasis = (CommissionBasis)model.CommissionBasisId;
        settings.IncludeShippingInBase = model.IncludeShippingInBase;
        settings.DeductOrderLevelDiscountProportionally = model.DeductOrderLevelDiscountProportionally;
        settings.AutoAttributeStoreDefault = model.AutoAttributeStoreDefault;
        settings.MapAffiliateToSalesperson = model.MapAffiliateToSalesperson;
        settings.ReverseOnCancellation = model.ReverseOnCancellation;
        settings.ReverseOnRefund = model.ReverseOnRefund;
        // Surrounding whitespace is stripped, and a null value stays null.
        settings.PosCustomValueKey = model.PosCustomValueKey?.Trim();

        // For each property, the value is saved for the scope when the override box is ticked or
        // the scope is 0; otherwise the store's own value is removed so the global one applies.
        // Passing false defers the cache clear until all writes are done.
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.AccrualTrigger, model.AccrualTriggerId_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.CommissionBasis, model.CommissionBasisId_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.IncludeShippingInBase, model.IncludeShippingInBase_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.DeductOrderLevelDiscountProportionally, model.DeductOrderLevelDiscountProportionally_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.AutoAttributeStoreDefault, model.AutoAttributeStoreDefault_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.MapAffiliateToSalesperson, model.MapAffiliateToSalesperson_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.ReverseOnCancellation, model.ReverseOnCancellation_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.ReverseOnRefund, model.ReverseOnRefund_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.PosCustomValueKey, model.PosCustomValueKey_OverrideForStore, storeScope, false);

        // DeleteDataOnUninstall is a global-only flag (no per-store override).
        var globalSettings = await _settingService.LoadSettingAsync<SalesCommissionsSettings>();
        // This is loaded as a separate object so the flag is written at store 0 even when a
        // specific store scope is active.
        globalSettings.DeleteDataOnUninstall = model.DeleteDataOnUninstall;
        await _settingService.SaveSettingAsync(globalSettings, s => s.DeleteDataOnUninstall, 0, false);

        // A single clear covers all the writes above, which each skipped clearing the cache.
        await _settingService.ClearCacheAsync();

        _notificationService.SuccessNotification(await _localizationService.GetResourceAsync("Admin.Plugins.Saved"));

        // Reloads everything from storage, so the form shows the values as they were actually
        // saved.
        return await Configure();
    }

    [HttpPost]
    [CheckPermission(SalesCommissionsPermissionConfigManager.CONFIGURATION)]
    public virtual async Task<IActionResult> SaveLicense(LicenseInputModel model)
    {
        // License key lives on the global settings row and applies to every
        // store on this install, so always read/write at store scope 0.
        var settings = await _settingService.LoadSettingAsync<SalesCommissionsSettings>();
        // A null key becomes empty after trimming, which clears any stored key.
        settings.LicenseKey = (model.LicenseKey ?? string.Empty).Trim();
        await _settingService.SaveSettingAsync(settings, s => s.LicenseKey, 0, false);
        await _settingService.ClearCacheAsync();
        // Drops the cached status so the heartbeat and any later status read use the new key.
        _licenseService.InvalidateCache();

        // Heartbeat synchronously so the license status refreshes against
        // the freshly entered key.
        await _heartbeatService.SendAsync();
        // Dropped again so the status read below reflects anything the heartbeat changed.
        _licenseService.InvalidateCache();

        var status = await _licenseService.GetStatusAsync();
        // Worked cases: enforcement off or a valid license gives success; a signed license that is
        // not valid gives a warning; a non-blank key that yields no signed license gives an error;
        // a blank key (the key was cleared) gives success.
        if (!status.IsEnforcementEnabled || status.IsValid)
        {
            _notificationService.SuccessNotification(
                await _localizationService.GetResourceAsync("Plugins.Misc.SalesCommissions.License.Saved.Success"));
        }
        else if (status.HasSignedLicense)
        {
            _notificationService.WarningNotification(
                await _localizationService.GetResourceAsync("Plugins.Misc.SalesCommissions.License.Saved.NotApplicable"));
        }
        else if (!string.IsNullOrWhiteSpace(settings.LicenseKey))
        {
            _notificationService.ErrorNotification(
                await _localizationService.GetResourceAsync("Plugins.Misc.SalesCommissions.License.Saved.Invalid"));
        }
        else
        {
            _notificationService.SuccessNotification(
                await _localizationService.GetResourceAsync("Plugins.Misc.SalesCommissions.License.Saved.Success"));
        }

        // Re-renders the configuration page, which repopulates the license fields from the
        // refreshed status.
        return await Configure();
    }
}
