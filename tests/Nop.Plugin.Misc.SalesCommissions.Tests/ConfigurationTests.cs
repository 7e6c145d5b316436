using System.Net;
using Nop.Core.Domain.Stores;
using Nop.Data;
using Nop.Plugin.Misc.SalesCommissions.Domain;

namespace Nop.Plugin.Misc.SalesCommissions.Tests;

public class ConfigurationTests
{
    private const string ConfigureUrl = "/Admin/SalesCommissionsConfiguration/Configure";

    private static Dictionary<string, string> Form(string trigger, string basis, string posKey, params string[] switches)
    {
        var fields = new Dictionary<string, string> { ["AccrualTriggerId"] = trigger, ["CommissionBasisId"] = basis, ["PosCustomValueKey"] = posKey };
        foreach (var name in switches)
            fields[name] = "true";
        return fields;
    }

    [Fact]
    public async Task Configure_SavesTheSettingsAndShowsThemBack()
    {
        using var host = new TestHost();

        var response = await host.PostAsync(ConfigureUrl, Form("30", "40", " POS.Key ", "IncludeShippingInBase", "ReverseOnRefund", "DeleteDataOnUninstall"), ConfigureUrl);

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        var page = await host.GetStringAsync(ConfigureUrl);
        Assert.Contains("<option selected=\"selected\" value=\"30\">", page);
        Assert.Contains("<option selected=\"selected\" value=\"40\">", page);
        Assert.Contains("name=\"PosCustomValueKey\" value=\"POS.Key\"", page);
        var settings = await host.LoadSettingsAsync(1);
        Assert.Equal((AccrualTrigger.OnPlaced, CommissionBasis.Margin, "POS.Key"), (settings.AccrualTrigger, settings.CommissionBasis, settings.PosCustomValueKey));
        Assert.True(settings.IncludeShippingInBase && settings.ReverseOnRefund && settings.DeleteDataOnUninstall);
        Assert.False(settings.DeductOrderLevelDiscountProportionally || settings.ReverseOnCancellation);

        await host.AddSalespersonAsync("john.smith@example.com", 10m);
        var orderId = await host.PlaceOrderAsync("john.smith@example.com", new Dictionary<string, int> { ["MOUSE-01"] = 2 }, posValue: host.CustomerId("john.smith@example.com").ToString());
        await using var scope = host.Scope();
        Assert.Equal(30m, host.Get<IRepository<OrderCommission>>(scope).Table.Single(c => c.OrderId == orderId).CommissionableBase);
    }

    [Fact]
    public async Task Configure_WithAnEmptyPosKey_ShowsTheMessageAndSavesNothing()
    {
        using var host = new TestHost();

        var response = await host.PostAsync(ConfigureUrl, Form("30", "10", ""), ConfigureUrl);

        Assert.Contains("Enter the POS cashier key.", await response.Content.ReadAsStringAsync());
        var settings = await host.LoadSettingsAsync();
        Assert.Equal(AccrualTrigger.OnPaid, settings.AccrualTrigger);
        Assert.Equal(new SalesCommissionsSettings().PosCustomValueKey, settings.PosCustomValueKey);
    }

    [Fact]
    public async Task Configure_InAStoreScope_SavesOnlyTheOverriddenFieldsForThatStore()
    {
        using var host = new TestHost();
        var second = new Store { Name = "Second", Url = "http://second.example/", DefaultLanguageId = 1, DisplayOrder = 2 };
        await using (var scope = host.Scope())
            await host.Get<IRepository<Store>>(scope).InsertAsync(second);
        await host.PostAsync("/Admin/Setting/ChangeStoreScopeConfiguration", new Dictionary<string, string> { ["storeId"] = second.Id.ToString(), ["returnUrl"] = ConfigureUrl }, ConfigureUrl);
        Assert.Contains("name=\"AccrualTriggerId_OverrideForStore\"", await host.GetStringAsync(ConfigureUrl));

        var fields = Form("30", "40", "POS.Key", "AccrualTriggerId_OverrideForStore", "PosCustomValueKey_OverrideForStore");
        fields["ActiveStoreScopeConfiguration"] = second.Id.ToString();
        await host.PostAsync(ConfigureUrl, fields, ConfigureUrl);

        var (store, global) = (await host.LoadSettingsAsync(second.Id), await host.LoadSettingsAsync());
        Assert.Equal((AccrualTrigger.OnPlaced, "POS.Key"), (store.AccrualTrigger, store.PosCustomValueKey));
        Assert.Equal(CommissionBasis.LineSubtotalExclTax, store.CommissionBasis);
        Assert.Equal((AccrualTrigger.OnPaid, CommissionBasis.LineSubtotalExclTax), (global.AccrualTrigger, global.CommissionBasis));
        var page = await host.GetStringAsync(ConfigureUrl);
        Assert.Matches("checked=\"checked\"[^>]*id=\"AccrualTriggerId_OverrideForStore\"", page);
        Assert.DoesNotMatch("checked=\"checked\"[^>]*id=\"CommissionBasisId_OverrideForStore\"", page);
    }
}
