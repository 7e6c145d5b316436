using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.ScheduleTasks;
using Nop.Core.Domain.Security;
using Nop.Data;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Web.Framework.Infrastructure.Extensions;

namespace Nop.Plugin.Misc.SalesCommissions.Tests;

public class InstallTests
{
    [Fact]
    public async Task InstallAsync_CreatesTablesSettingsTextsPermissionsAndTask()
    {
        var path = Path.Combine(Path.GetTempPath(), $"sc-install-{Guid.NewGuid():N}.db");
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string> { ["ConnectionStrings:Nop"] = $"Data Source={path}" }).Build();
        await using var services = new ServiceCollection().AddLogging().AddNopServices(configuration).BuildServiceProvider();
        services.InitializeNopDatabase();
        await using var scope = services.CreateAsyncScope();
        var provider = scope.ServiceProvider;
        var english = new Language { Name = "English", LanguageCulture = "en-US", UniqueSeoCode = "en", DisplayOrder = 1 };
        var spanish = new Language { Name = "Español", LanguageCulture = "es-ES", UniqueSeoCode = "es", DisplayOrder = 2 };
        await provider.GetRequiredService<IRepository<Language>>().InsertAsync(english);
        await provider.GetRequiredService<IRepository<Language>>().InsertAsync(spanish);
        var administrators = new CustomerRole { Name = "Administrators", SystemName = NopCustomerDefaults.AdministratorsRoleName };
        await provider.GetRequiredService<IRepository<CustomerRole>>().InsertAsync(administrators);

        await ActivatorUtilities.CreateInstance<SalesCommissionsPlugin>(provider).InstallAsync();

        using (var connection = new SqliteConnection($"Data Source={path}"))
        {
            connection.Open();
            var command = connection.CreateCommand();
            command.CommandText = "SELECT count(*) FROM sqlite_master WHERE type = 'table' AND name LIKE 'SC\\_%' ESCAPE '\\'";
            Assert.Equal(6L, (long)command.ExecuteScalar()!);
        }

        var settings = await provider.GetRequiredService<ISettingService>().LoadSettingAsync<SalesCommissionsSettings>();
        Assert.Equal(new SalesCommissionsSettings().PosCustomValueKey, settings.PosCustomValueKey);
        Assert.True(await provider.GetRequiredService<ISettingService>().SettingExistsAsync(settings, s => s.PosCustomValueKey));
        var localization = provider.GetRequiredService<ILocalizationService>();
        Assert.Equal("Sales Commissions", await localization.GetResourceAsync("Plugins.Misc.SalesCommissions.Menu.Root", english.Id));
        Assert.Equal("Comisiones por ventas", await localization.GetResourceAsync("Plugins.Misc.SalesCommissions.Menu.Root", spanish.Id));
        var permissions = provider.GetRequiredService<IRepository<PermissionRecord>>().Table.Where(p => p.SystemName.StartsWith("Misc.SalesCommissions")).Select(p => p.Id).ToList();
        Assert.Equal(5, permissions.Count);
        Assert.Equal(5, provider.GetRequiredService<IRepository<PermissionRecordCustomerRoleMapping>>().Table.Count(m => m.CustomerRoleId == administrators.Id && permissions.Contains(m.PermissionRecordId)));
        Assert.Single(provider.GetRequiredService<IRepository<ScheduleTask>>().Table.Where(t => t.Type.StartsWith("Nop.Plugin.Misc.SalesCommissions.Services.ScheduleTasks.LicenseHeartbeatTask")));

        SqliteConnection.ClearAllPools();
    }
}
