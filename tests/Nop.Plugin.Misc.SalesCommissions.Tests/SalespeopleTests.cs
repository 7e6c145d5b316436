/*
 * Covers salesperson profiles through the admin forms: adding customers found by search, editing,
 * deleting, and the rules the forms enforce. Those rules cover duplicates, the trial limit,
 * percentage range and the per-store default. CreateAsync and EditAsync post the full form, and
 * RowAsync finds a grid row by customer email, so each check reads back what the list shows after
 * a submission.
 */
using System.Text.Json;

namespace Nop.Plugin.Misc.SalesCommissions.Tests;

public class SalespeopleTests
{
    #region Utilities

    /// <summary>
    /// An empty percent leaves the profile without its own rate; by default the profile is for
    /// store 0, active, and not the store default.
    /// </summary>
    private static Task<string> CreateAsync(TestHost host, int customerId, string percent = "", bool active = true, string storeId = "0", bool isDefault = false) =>
        host.SubmitAsync("/Admin/Salesperson/Create", new()
        {
            ["CustomerId"] = customerId.ToString(), ["DisplayName"] = "", ["StoreId"] = storeId, ["DefaultCommissionPercent"] = percent,
            ["AffiliateId"] = "0", ["Active"] = active.ToString(), ["IsDefaultForStore"] = isDefault.ToString()
        });

    /// <summary>
    /// Store and default flag are fixed, so only the name, percent and active flag vary.
    /// </summary>
    private static Task<string> EditAsync(TestHost host, int id, string displayName, string percent, bool active) =>
        host.SubmitAsync("/Admin/Salesperson/Edit", new()
        {
            ["Id"] = id.ToString(), ["DisplayName"] = displayName, ["StoreId"] = "0", ["DefaultCommissionPercent"] = percent,
            ["AffiliateId"] = "0", ["Active"] = active.ToString(), ["IsDefaultForStore"] = "false"
        });

    private static async Task<JsonElement> RowAsync(TestHost host, string email) =>
        (await host.GridAsync("/Admin/Salesperson/List")).Single(r => r.GetProperty("customerEmail").GetString() == email);

    #endregion

    [Fact]
    public async Task Salespeople_AddTwoBySearch_EditOne_DeleteOne()
    {
        using var host = new TestHost();
        // A one-letter term returns no customers.
        Assert.Equal("[]", await host.GetStringAsync("/Admin/Salesperson/SearchCustomers?term=j"));
        // A 5% commission for role 2 gives customers with that role a fallback rate.
        await host.SubmitAsync("/Admin/RoleCommission/Create", new() { ["CustomerRoleId"] = "2", ["Percent"] = "5", ["Priority"] = "0", ["Active"] = "true" });

        Assert.Contains("The salesperson has been added.", await CreateAsync(host, await host.SearchCustomerAsync("john"), "7.5"));
        // No percent is given, so Maria's rate falls back to the 5% role commission.
        Assert.Contains("The salesperson has been added.", await CreateAsync(host, await host.SearchCustomerAsync("maria")));

        Assert.Contains("id=\"sc-grid\"", await host.GetStringAsync("/Admin/Salesperson/List"));
        Assert.Equal("7.5% (own rate)", (await RowAsync(host, "john.smith@example.com")).GetProperty("effectiveRateText").GetString());
        var maria = await RowAsync(host, "maria.garcia@example.com");
        Assert.Equal("5% (role: Registered)", maria.GetProperty("effectiveRateText").GetString());

        var john = (await RowAsync(host, "john.smith@example.com")).GetProperty("id").GetInt32();
        // The name is sent with spaces around it, and the grid shows it trimmed.
        Assert.Contains("The salesperson has been updated.", await EditAsync(host, john, "  Johnny ", "8", true));
        var edited = await RowAsync(host, "john.smith@example.com");
        Assert.Equal("Johnny", edited.GetProperty("displayName").GetString());
        Assert.Equal("8% (own rate)", edited.GetProperty("effectiveRateText").GetString());

        // Deleting a profile keeps its commission history.
        Assert.Contains("The salesperson has been deleted. Its commission history is kept.",
            await host.SubmitAsync("/Admin/Salesperson/Delete", new() { ["id"] = maria.GetProperty("id").ToString() }));
        Assert.Equal(["john.smith@example.com"], (await host.GridAsync("/Admin/Salesperson/List")).Select(r => r.GetProperty("customerEmail").GetString()));
    }

    [Fact]
    public async Task Create_RefusesNoUnknownOrAlreadyRegisteredCustomer_UntilTheProfileIsDeleted()
    {
        using var host = new TestHost();
        var john = await host.SearchCustomerAsync("john");

        // Customer id 0 means none was picked, and 999 matches no customer.
        Assert.Contains("Pick a customer from the suggestions.", await CreateAsync(host, 0));
        Assert.Contains("That customer no longer exists. Search and pick again.", await CreateAsync(host, 999));
        await CreateAsync(host, john);
        // A customer can hold only one profile across stores, so a profile in store 1 is refused
        // too.
        Assert.Contains("That customer is already registered as a salesperson.", await CreateAsync(host, john, storeId: "1"));

        var id = (await RowAsync(host, "john.smith@example.com")).GetProperty("id").ToString();
        await host.SubmitAsync("/Admin/Salesperson/Delete", new() { ["id"] = id });
        // Deleting the profile frees the customer to be added again.
        Assert.Contains("The salesperson has been added.", await CreateAsync(host, john));
    }

    [Fact]
    public async Task TrialCap_HoldsAThirdActivationInactive_AndLeavesActiveProfilesActive()
    {
        using var host = new TestHost();
        await CreateAsync(host, await host.SearchCustomerAsync("john"));
        await CreateAsync(host, await host.SearchCustomerAsync("maria"));

        // A third active profile is still saved but held inactive, and both messages are shown.
        var third = await CreateAsync(host, await host.SearchCustomerAsync("wei"));
        Assert.Contains("Trial limit reached (2 active salespeople)", third);
        Assert.Contains("The salesperson has been added.", third);
        var wei = await RowAsync(host, "wei.chen@example.com");
        Assert.False(wei.GetProperty("active").GetBoolean());

        // Reactivating Wei while two profiles are active is refused again.
        Assert.Contains("Trial limit reached", await EditAsync(host, wei.GetProperty("id").GetInt32(), "Wei", "", true));
        Assert.False((await RowAsync(host, "wei.chen@example.com")).GetProperty("active").GetBoolean());

        // Saving an already active profile does not count against the cap.
        var john = await EditAsync(host, (await RowAsync(host, "john.smith@example.com")).GetProperty("id").GetInt32(), "John", "", true);
        Assert.DoesNotContain("Trial limit reached", john);
        Assert.True((await RowAsync(host, "john.smith@example.com")).GetProperty("active").GetBoolean());
    }

    [Fact]
    public async Task Percent_OutsideZeroToHundredIsRefusedOnEachForm()
    {
        using var host = new TestHost();
        const string message = "The percentage must be between 0 and 100.";

        Assert.Contains(message, await CreateAsync(host, await host.SearchCustomerAsync("john"), "150"));
        // Role commissions and category rules apply the same range check.
        Assert.Contains(message, await host.SubmitAsync("/Admin/RoleCommission/Create", new() { ["CustomerRoleId"] = "2", ["Percent"] = "150", ["Priority"] = "0" }));
        Assert.Contains(message, await host.SubmitAsync("/Admin/CommissionRule/Create", new() { ["ScopeId"] = "20", ["CategoryId"] = "1", ["Percent"] = "150", ["Priority"] = "0" }));

        // 100 is accepted, so the upper bound is inclusive; the earlier attempt at 150 saved
        // nothing, or this add would be refused as a duplicate.
        Assert.Contains("The salesperson has been added.", await CreateAsync(host, await host.SearchCustomerAsync("john"), "100"));
    }

    [Fact]
    public async Task StoreDefault_IsTakenFromTheOtherProfilesOfTheSameStoreOnly()
    {
        using var host = new TestHost();
        // An inactive profile can still be a store default.
        await CreateAsync(host, await host.SearchCustomerAsync("john"), active: false, isDefault: true);
        // Maria takes the store 0 default from John.
        await CreateAsync(host, await host.SearchCustomerAsync("maria"), active: false, isDefault: true);
        // Wei is in store 1, so Maria keeps the store 0 default and Wei keeps its own.
        await CreateAsync(host, await host.SearchCustomerAsync("wei"), active: false, storeId: "1", isDefault: true);

        Assert.False((await RowAsync(host, "john.smith@example.com")).GetProperty("isDefaultForStore").GetBoolean());
        Assert.True((await RowAsync(host, "maria.garcia@example.com")).GetProperty("isDefaultForStore").GetBoolean());
        Assert.True((await RowAsync(host, "wei.chen@example.com")).GetProperty("isDefaultForStore").GetBoolean());
    }
}
