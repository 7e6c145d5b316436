using System.Net;
using LinqToDB;
using LinqToDB.Data;
using Nop.Core.Domain.Cms;
using Nop.Core.Domain.Configuration;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.ScheduleTasks;
using Nop.Core.Domain.Security;
using Nop.Data;
using Nop.Data.Migrations;
using Nop.Plugin.Misc.SalesCommissions.Domain;
using Nop.Services.Configuration;
using Nop.Services.Plugins;

namespace Nop.Plugin.Misc.SalesCommissions.Tests;

public class LifecycleTests
{
    private const string TaskType = "Nop.Plugin.Misc.SalesCommissions.Services.ScheduleTasks.LicenseHeartbeatTask, Nop.Plugin.Misc.SalesCommissions";
    private const string RetiredName = "Plugins.Misc.SalesCommissions.Settings.AccrualTrigger.Hint";
    private static readonly string[] _prefixes = { "Plugins.Misc.SalesCommissions", "Security.Permission.Misc.SalesCommissions", "Enums.Nop.Plugin.Misc.SalesCommissions" };

    private static async Task PluginPageAsync(TestHost host, string action)
    {
        var response = await host.PostAsync($"/Admin/Plugin/{action}", new Dictionary<string, string> { ["systemName"] = "Misc.SalesCommissions" }, "/Admin/Plugin/List");
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
    }

    /// <summary>
    /// The schema objects whose names start with the prefix ("table" or "index").
    /// </summary>
    private static int CountSchema(TestHost host, string type, string prefix)
    {
        using var scope = host.Scope();
        var connection = ((SqliteNopDataProvider)host.Get<INopDataProvider>(scope)).Connection;
        return connection.Query<string>("SELECT name FROM sqlite_master WHERE type = @type", new DataParameter("type", type)).Count(n => n.StartsWith(prefix));
    }

    /// <summary>
    /// What the host start does when plugin.json carries a newer version than the installed one.
    /// </summary>
    private static async Task UpdateFromAsync(TestHost host, string olderVersion)
    {
        await using var scope = host.Scope();
        var installed = host.Get<IRepository<InstalledPlugin>>(scope);
        var row = installed.Table.Single(p => p.SystemName == "Misc.SalesCommissions");
        row.Version = olderVersion;
        await installed.UpdateAsync(row);
        await host.Get<IPluginService>(scope).UpdatePluginsAsync();
    }

    /// <summary>
    /// The rows install leaves: settings, widget entries, resources, administrator permissions and tasks.
    /// </summary>
    private static async Task<(int Settings, int Widget, int Resources, int AdminPermissions, int Tasks)> InstalledRowsAsync(TestHost host)
    {
        await using var scope = host.Scope();
        var widget = (await host.Get<ISettingService>(scope).LoadSettingAsync<WidgetSettings>()).ActiveWidgetSystemNames.Count(n => n == "Misc.SalesCommissions");
        var administrators = host.Get<IRepository<CustomerRole>>(scope).Table.Single(r => r.SystemName == NopCustomerDefaults.AdministratorsRoleName).Id;
        var permissions = host.Get<IRepository<PermissionRecord>>(scope).Table.Where(p => p.SystemName.StartsWith("Misc.SalesCommissions")).Select(p => p.Id).ToList();
        return (host.Get<IRepository<Setting>>(scope).Table.Count(s => s.Name.StartsWith("salescommissionssettings.")),
            widget,
            host.Get<IRepository<LocaleStringResource>>(scope).Table.Count(r => _prefixes.Any(p => r.ResourceName.StartsWith(p))),
            host.Get<IRepository<PermissionRecordCustomerRoleMapping>>(scope).Table.Count(m => m.CustomerRoleId == administrators && permissions.Contains(m.PermissionRecordId)),
            host.Get<IRepository<ScheduleTask>>(scope).Table.Count(t => t.Type == TaskType));
    }

    private static async Task<string> ResourceAsync(TestHost host, string seoCode, string name)
    {
        await using var scope = host.Scope();
        var language = host.Get<IRepository<Language>>(scope).Table.Single(l => l.UniqueSeoCode == seoCode).Id;
        return host.Get<IRepository<LocaleStringResource>>(scope).Table.Where(r => r.LanguageId == language && r.ResourceName == name).Select(r => r.ResourceValue).SingleOrDefault();
    }

    [Fact]
    public async Task Install_FromThePluginPage_CreatesTablesSettingsWidgetTextsPermissionsTaskAndMenu()
    {
        using var host = new TestHost();
        await host.ConfigureAsync(s => s.DeleteDataOnUninstall = true);
        await PluginPageAsync(host, "Uninstall");

        await PluginPageAsync(host, "Install");

        Assert.Equal(6, CountSchema(host, "table", "SC_"));
        Assert.Equal(10, CountSchema(host, "index", "IX_SC_"));
        var rows = await InstalledRowsAsync(host);
        Assert.True(rows.Settings > 0);
        Assert.Equal((1, 5, 1), (rows.Widget, rows.AdminPermissions, rows.Tasks));
        Assert.Equal("Sales Commissions", await ResourceAsync(host, "en", "Plugins.Misc.SalesCommissions.Menu.Root"));
        Assert.Equal("Comisiones por ventas", await ResourceAsync(host, "es", "Plugins.Misc.SalesCommissions.Menu.Root"));
        Assert.Contains("href=\"/Admin/Salesperson/List\"", await host.GetStringAsync("/Admin"));
    }

    [Fact]
    public async Task Update_FromAnOlderVersion_RunsTheUpdateMigrationsReseedsTextsAndRemovesRetiredNames()
    {
        using var host = new TestHost();
        await using (var scope = host.Scope())
        {
            var resources = host.Get<IRepository<LocaleStringResource>>(scope);
            await resources.DeleteAsync(resources.Table.Where(r => r.ResourceName == "Plugins.Misc.SalesCommissions.Menu.Root").ToList());
            foreach (var language in host.Get<IRepository<Language>>(scope).Table.ToList())
                await resources.InsertAsync(new LocaleStringResource { LanguageId = language.Id, ResourceName = RetiredName, ResourceValue = "old" });
        }

        await UpdateFromAsync(host, "0.9.0");

        Assert.Equal("Sales Commissions", await ResourceAsync(host, "en", "Plugins.Misc.SalesCommissions.Menu.Root"));
        Assert.Equal("Comisiones por ventas", await ResourceAsync(host, "es", "Plugins.Misc.SalesCommissions.Menu.Root"));
        Assert.Null(await ResourceAsync(host, "en", RetiredName));
        Assert.Null(await ResourceAsync(host, "es", RetiredName));
        await using (var scope = host.Scope())
        {
            Assert.Equal(3, host.Get<IRepository<MigrationVersionInfo>>(scope).Table.Count(v => v.Description.Contains("locale resources") || v.Description.Contains("audit notes")));
            Assert.NotEqual("0.9.0", host.Get<IRepository<InstalledPlugin>>(scope).Table.Single().Version);
        }
    }

    [Fact]
    public async Task Uninstall_FromThePluginPage_RemovesSettingsWidgetTextsPermissionsTaskAndMenuAndKeepsTables()
    {
        using var host = new TestHost();

        await PluginPageAsync(host, "Uninstall");

        Assert.Equal((0, 0, 0, 0, 0), await InstalledRowsAsync(host));
        await using (var scope = host.Scope())
            Assert.Empty(host.Get<IRepository<PermissionRecord>>(scope).Table.Where(p => p.SystemName.StartsWith("Misc.SalesCommissions")).ToList());
        Assert.DoesNotContain("/Admin/Salesperson/List", await host.GetStringAsync("/Admin"));
        Assert.Equal(6, CountSchema(host, "table", "SC_"));
    }

    [Fact]
    public async Task Reinstall_OverKeptTables_SucceedsAndTheOldDataIsThere()
    {
        using var host = new TestHost();
        var created = await host.PostAsync("/Admin/Salesperson/Create", new Dictionary<string, string>
        {
            ["CustomerId"] = "2", ["DisplayName"] = "Kept Seller", ["StoreId"] = "1", ["DefaultCommissionPercent"] = "5", ["AffiliateId"] = "0", ["Active"] = "true"
        });
        Assert.Equal(HttpStatusCode.Redirect, created.StatusCode);
        await PluginPageAsync(host, "Uninstall");

        await PluginPageAsync(host, "Install");

        Assert.Equal(10, CountSchema(host, "index", "IX_SC_"));
        var rows = await InstalledRowsAsync(host);
        Assert.Equal((1, 5, 1), (rows.Widget, rows.AdminPermissions, rows.Tasks));
        await using var scope = host.Scope();
        Assert.Single(host.Get<IRepository<Salesperson>>(scope).Table.Where(s => s.DisplayName == "Kept Seller").ToList());
    }

    [Fact]
    public async Task Uninstall_DropsTheTablesWhenDeleteDataIsSetOnTheConfigurationPage()
    {
        using var host = new TestHost();
        var saved = await host.PostAsync("/Admin/SalesCommissionsConfiguration/Configure", new Dictionary<string, string>
        {
            ["ActiveStoreScopeConfiguration"] = "0", ["AccrualTriggerId"] = "10", ["CommissionBasisId"] = "10",
            ["PosCustomValueKey"] = "SC.SalespersonCustomerId", ["DeleteDataOnUninstall"] = "true"
        }, "/Admin/SalesCommissionsConfiguration/Configure");
        Assert.True(saved.IsSuccessStatusCode || saved.StatusCode == HttpStatusCode.Redirect);

        await PluginPageAsync(host, "Uninstall");

        Assert.Equal(0, CountSchema(host, "table", "SC_"));
    }

    [Fact]
    public async Task RepeatedUpdates_KeepOneWidgetEntryOneTaskAndFivePermissions()
    {
        using var host = new TestHost();

        await UpdateFromAsync(host, "0.8.0");
        await UpdateFromAsync(host, "0.9.0");

        var rows = await InstalledRowsAsync(host);
        Assert.Equal((1, 5, 1), (rows.Widget, rows.AdminPermissions, rows.Tasks));
        await using var scope = host.Scope();
        Assert.Equal(5, host.Get<IRepository<PermissionRecord>>(scope).Table.Count(p => p.SystemName.StartsWith("Misc.SalesCommissions")));
        Assert.Equal(4, host.Get<IRepository<MigrationVersionInfo>>(scope).Table.Count());
    }
}
