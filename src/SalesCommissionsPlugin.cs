using FluentMigrator.Runner;
using LinqToDB;
using LinqToDB.Data;
using Nop.Core;
using Nop.Core.Configuration;
using Nop.Core.Domain.Cms;
using Nop.Core.Domain.ScheduleTasks;
using Nop.Data;
using Nop.Data.Migrations;
using Nop.Plugin.Misc.SalesCommissions.Data.Migrations;
using Nop.Plugin.Misc.SalesCommissions.Domain;
using Nop.Plugin.Misc.SalesCommissions.Infrastructure;
using Nop.Services.Cms;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;
using Nop.Services.Security;
using Nop.Plugin.Misc.SalesCommissions.Components;
using Nop.Web.Framework.Infrastructure;

namespace Nop.Plugin.Misc.SalesCommissions;

/// <summary>
/// Sales Commissions plugin: salespersons, commission rules, payouts and automated accrual.
/// Uninstall behavior is governed by <see cref="SalesCommissionsSettings.DeleteDataOnUninstall"/>,
/// which defaults to preserving data.
/// </summary>
public class SalesCommissionsPlugin : BasePlugin, IMiscPlugin, IWidgetPlugin
{
    #region Fields

    private readonly ILanguageService _languageService;
    private readonly ILocalizationService _localizationService;
    private readonly IMigrationManager _migrationManager;
    private readonly INopDataProvider _dataProvider;
    private readonly IPermissionService _permissionService;
    private readonly IScheduleTaskService _scheduleTaskService;
    private readonly ISettingService _settingService;
    private readonly IWebHelper _webHelper;

    #endregion

    #region Ctor

    public SalesCommissionsPlugin(ILanguageService languageService,
        ILocalizationService localizationService,
        IMigrationManager migrationManager,
        INopDataProvider dataProvider,
        IPermissionService permissionService,
        IScheduleTaskService scheduleTaskService,
        ISettingService settingService,
        IWebHelper webHelper)
    {
        _languageService = languageService;
        _localizationService = localizationService;
        _migrationManager = migrationManager;
        _dataProvider = dataProvider;
        _permissionService = permissionService;
        _scheduleTaskService = scheduleTaskService;
        _settingService = settingService;
        _webHelper = webHelper;
    }

    #endregion

    #region Private methods

    /// <summary>
    /// Seeds the locale resources: English as the default values and Spanish for the
    /// language whose SEO code is "mx" or "es", when such a language exists. Re-run on
    /// update so existing installations pick up newly added keys
    /// (AddOrUpdateLocaleResourceAsync is upsert).
    /// </summary>
    private async Task SeedLocaleResourcesAsync()
    {
        // English values go in without a language id, so they are the default for every language;
        // the Spanish pass below then overrides them for one language only.
        await _localizationService.AddOrUpdateLocaleResourceAsync(SalesCommissionsLocaleResources.Resources
            .ToDictionary(entry => entry.Key, entry => entry.Value.EnglishValue));

        // Only the first language whose SEO code is "mx" or "es" gets the Spanish texts; if both
        // exist, the other one keeps English.
        var spanish = (await _languageService.GetAllLanguagesAsync(showHidden: true))
            .FirstOrDefault(l => l.UniqueSeoCode == "mx" || l.UniqueSeoCode == "es");
        // An id of zero stands for no Spanish language found, and the Spanish seeding step is then
        // skipped.
        var spanishLanguageId = spanish?.Id ?? 0;
        if (spanishLanguageId != 0)
        {
            await _localizationService.AddOrUpdateLocaleResourceAsync(
                SalesCommissionsLocaleResources.Resources.ToDictionary(entry => entry.Key,
                    entry => entry.Value.SpanishValue),
                spanishLanguageId);
        }
    }

    /// <summary>
    /// Adds the widget to the active widget systems when it is not already there. Idempotent
    /// so update runs cannot accumulate duplicates.
    /// </summary>
    private async Task EnsureWidgetRegisteredAsync()
    {
        var settings = await _settingService.LoadSettingAsync<WidgetSettings>();
        // The check stops repeated install and update runs from adding the system name to the list
        // twice.
        if (settings.ActiveWidgetSystemNames.Contains("Misc.SalesCommissions"))
            return;

        settings.ActiveWidgetSystemNames.Add("Misc.SalesCommissions");
        await _settingService.SaveSettingAsync(settings);
    }

    /// <summary>
    /// Registers the license heartbeat task while enforcement is on, idempotently, and
    /// removes it when enforcement is off. Runs on install and every update.
    /// </summary>
    private async Task EnsureHeartbeatScheduleTaskAsync()
    {
        var existing = await _scheduleTaskService.GetTaskByTypeAsync(
            "Nop.Plugin.Misc.SalesCommissions.Services.ScheduleTasks.LicenseHeartbeatTask, Nop.Plugin.Misc.SalesCommissions");
        // When enforcement is off, an existing task is removed even if it was created while
        // enforcement was on, so update runs bring the schedule in line with the current flag.
        if (!Licensing.SalesCommissionsLicenseDefaults.EnforcementOn)
        {
            if (existing is not null)
                await _scheduleTaskService.DeleteTaskAsync(existing);
            return;
        }

        if (existing is not null)
            return;

        // Seconds = 21600 runs the check every six hours; StopOnError = false keeps the task
        // scheduled after a failed run.
        await _scheduleTaskService.InsertTaskAsync(new ScheduleTask
        {
            Enabled = true,
            StopOnError = false,
            LastEnabledUtc = DateTime.UtcNow,
            Name = "Sales Commissions license validation",
            Type = "Nop.Plugin.Misc.SalesCommissions.Services.ScheduleTasks.LicenseHeartbeatTask, Nop.Plugin.Misc.SalesCommissions",
            Seconds = 21600
        });
    }

    #endregion

    #region IMiscPlugin methods

    /// <inheritdoc />
    public override string GetConfigurationPageUrl()
    {
        return _webHelper.GetStoreLocation() + "Admin/SalesCommissionsConfiguration/Configure";
    }

    /// <inheritdoc />
    public Task<IList<string>> GetWidgetZonesAsync()
    {
        return Task.FromResult<IList<string>>(new List<string>
        {
            AdminWidgetZones.OrderDetailsBlock
        });
    }

    /// <inheritdoc />
    public Type GetWidgetViewComponent(string widgetZone)
    {
        return typeof(OrderCommissionPanelViewComponent);
    }

    /// <inheritdoc />
    public bool HideInWidgetList => true;

    #endregion

    #region Install / Update / Uninstall

    /// <inheritdoc />
    public override async Task InstallAsync()
    {
        //create the tables via the migrations in this assembly
        _migrationManager.ApplyUpMigrations(
            typeof(Migration_0001_Schema).Assembly,
            MigrationProcessType.Installation,
            false);

        //settings first: WidgetSettings below replaces the whole cached bundle from the store,
        //so saving the default SalesCommissionsSettings after it would silently drop the
        //ActiveWidgetSystemNames entry the widget index keys on
        await _settingService.SaveSettingAsync(new SalesCommissionsSettings());

        // This must stay after saving SalesCommissionsSettings, for the reason given in the
        // comment above.
        await EnsureWidgetRegisteredAsync();

        await SeedLocaleResourcesAsync();
        // Permissions are inserted after the locale resources are seeded.
        await _permissionService.InsertPermissionsAsync();
        await EnsureHeartbeatScheduleTaskAsync();

        // The base call runs last, after the tables, settings, texts, permissions and task are in
        // place.
        await base.InstallAsync();
    }

    /// <inheritdoc />
    public override async Task UpdateAsync(string currentVersion, string targetVersion)
    {
        //re-seed so resources added in later versions reach existing installations
        await SeedLocaleResourcesAsync();

        //pick up any permissions added in later versions on existing installations
        await _permissionService.InsertPermissionsAsync();

        // This runs on every update because the method is idempotent, so installs that lack the
        // activation get it without duplicates.
        await EnsureWidgetRegisteredAsync();

        //reconcile the heartbeat task with the enforcement setting
        await EnsureHeartbeatScheduleTaskAsync();

        //the widget-list hook reads the WidgetSettings bundle, which LoadActivePluginsAsync
        //caches per store across the update; clear so the new hook cannot be shadowed
        await _settingService.ClearCacheAsync();

        await base.UpdateAsync(currentVersion, targetVersion);
    }

    /// <summary>
    /// Uninstall removes configuration, the widget activation, locale resources, permissions
    /// and the heartbeat task; plugin-owned tables are dropped only when opted in.
    /// </summary>
    public override async Task UninstallAsync()
    {
        //read the preference before the settings row goes away
        var settings = await _settingService.LoadSettingAsync<SalesCommissionsSettings>();

        // Tables are dropped before the settings are deleted, since this flag is read from the
        // settings row loaded above.
        if (settings.DeleteDataOnUninstall)
            await DropTablesAsync();

        await _settingService.DeleteSettingAsync<SalesCommissionsSettings>();

        //remove only this plugin's widget activation
        var widgetSettings = await _settingService.LoadSettingAsync<WidgetSettings>();
        // Other plugins' entries in ActiveWidgetSystemNames are left untouched; the setting is
        // only saved when this entry was there.
        if (widgetSettings.ActiveWidgetSystemNames.Contains("Misc.SalesCommissions"))
        {
            widgetSettings.ActiveWidgetSystemNames.Remove("Misc.SalesCommissions");
            await _settingService.SaveSettingAsync(widgetSettings);
        }

        // Each call removes resources by prefix, so every key this plugin seeds must start with
        // one of these three prefixes or it will outlive uninstall.
        await _localizationService.DeleteLocaleResourcesAsync("Plugins.Misc.SalesCommissions");
        await _localizationService.DeleteLocaleResourcesAsync("Security.Permission.Misc.SalesCommissions");
        await _localizationService.DeleteLocaleResourcesAsync("Enums.Nop.Plugin.Misc.SalesCommissions");

        // Every permission in AllPermissionSystemNames is deleted, so a permission missing from
        // that list survives uninstall.
        foreach (var permissionSystemName in SalesCommissionsPermissionConfigManager.AllPermissionSystemNames)
            await _permissionService.DeletePermissionAsync(permissionSystemName);

        var heartbeatTask = await _scheduleTaskService.GetTaskByTypeAsync(
            "Nop.Plugin.Misc.SalesCommissions.Services.ScheduleTasks.LicenseHeartbeatTask, Nop.Plugin.Misc.SalesCommissions");
        if (heartbeatTask is not null)
            await _scheduleTaskService.DeleteTaskAsync(heartbeatTask);

        await base.UninstallAsync();
    }

    /// <summary>
    /// Tables are dropped from dependent to parent: order lines before orders, then payouts and
    /// rules, with Salesperson last, because the other tables can refer to it.
    /// </summary>
    private async Task DropTablesAsync()
    {
        // Child rows first.
        await DropTableIfExistsAsync<OrderCommissionLine>();
        await DropTableIfExistsAsync<OrderCommission>();
        await DropTableIfExistsAsync<CommissionPayout>();
        await DropTableIfExistsAsync<CommissionRule>();
        await DropTableIfExistsAsync<RoleCommission>();
        await DropTableIfExistsAsync<Salesperson>();
    }

    private async Task DropTableIfExistsAsync<TEntity>() where TEntity : BaseEntity
    {
        // A missing table is skipped, not treated as an error, so uninstall still completes after
        // a partial install.
        if (_dataProvider.GetTable<TEntity>() is ITable<TEntity> table)
            await table.DropAsync(false);
    }

    #endregion
}
