/*
 * Exercises the rate setup forms: commissions by customer role, one per role, and override rules
 * aimed at a product or a category. Forms are sent with TestHost.SubmitAsync and the returned page
 * is searched for the outcome message, while grids are read as JSON rows through GridAsync. Rule
 * targets are compared by entityName, the product or category name the grid shows for each rule.
 */
using System.Text.Json;
using Nop.Core.Domain.Catalog;
using Nop.Data;

namespace Nop.Plugin.Misc.SalesCommissions.Tests;

public class RulesTests
{
    #region Utilities

    /// <summary>
    /// An id of 0 creates a new entry, and Edit passes the id of an existing one.
    /// </summary>
    private static Task<string> RoleCommissionAsync(TestHost host, string url, string roleId, string percent, string id = "0") =>
        host.SubmitAsync(url, new() { ["Id"] = id, ["CustomerRoleId"] = roleId, ["Percent"] = percent, ["Priority"] = "0", ["Active"] = "true" });

    /// <summary>
    /// Every rule is 10% with no salesperson unless one is given; scope "10" takes ProductSkuOrId
    /// and scope "20" takes CategoryId, as the refusals below show.
    /// </summary>
    private static Task<string> RuleAsync(TestHost host, string scopeId, string reference, string categoryId = "0", string salespersonId = "0") =>
        host.SubmitAsync("/Admin/CommissionRule/Create", new()
        {
            ["SalespersonId"] = salespersonId, ["ScopeId"] = scopeId, ["ProductSkuOrId"] = reference, ["CategoryId"] = categoryId,
            ["Percent"] = "10", ["Priority"] = "0", ["Active"] = "true"
        });

    private static async Task<string[]> TargetsAsync(TestHost host, string salespersonId = "0", string scopeId = "0") =>
        (await host.GridAsync("/Admin/CommissionRule/List", new() { ["SearchSalespersonId"] = salespersonId, ["SearchScopeId"] = scopeId }))
        .Select(r => r.GetProperty("entityName").GetString()).ToArray();

    #endregion

    [Fact]
    public async Task RoleCommissions_AddEditDelete_OnePerRole()
    {
        using var host = new TestHost();

        // Role id 0 is refused as no role.
        Assert.Contains("Select a customer role.", await RoleCommissionAsync(host, "/Admin/RoleCommission/Create", "0", "5"));
        Assert.Contains("The role commission has been added.", await RoleCommissionAsync(host, "/Admin/RoleCommission/Create", "2", "5"));
        // A second commission for role 2 is refused rather than replacing the first.
        Assert.Contains("That role already has a commission. Edit the existing one.", await RoleCommissionAsync(host, "/Admin/RoleCommission/Create", "2", "3"));
        // A second role is added so an edit can try to collide with role 2.
        await RoleCommissionAsync(host, "/Admin/RoleCommission/Create", "1", "3");

        var rows = await host.GridAsync("/Admin/RoleCommission/List");
        var registered = rows.Single(r => r.GetProperty("customerRoleName").GetString() == "Registered").GetProperty("id").ToString();
        var administrators = rows.Single(r => r.GetProperty("customerRoleName").GetString() == "Administrators").GetProperty("id").ToString();
        // Moving the other role's entry onto role 2 is refused as a duplicate too.
        Assert.Contains("That role already has a commission.", await RoleCommissionAsync(host, "/Admin/RoleCommission/Edit", "2", "3", administrators));
        Assert.Contains("The role commission has been updated.", await RoleCommissionAsync(host, "/Admin/RoleCommission/Edit", "2", "6", registered));

        // After the delete, only the edited Registered entry is left, at 6%.
        Assert.Contains("The role commission has been deleted.", await host.SubmitAsync("/Admin/RoleCommission/Delete", new() { ["id"] = administrators }));
        var left = Assert.Single(await host.GridAsync("/Admin/RoleCommission/List"));
        Assert.Equal(6m, left.GetProperty("percent").GetDecimal());
    }

    [Fact]
    public async Task OverrideRules_AddByProductSearchAndCategory_FilterEditDelete()
    {
        using var host = new TestHost();
        // A one-letter term returns an empty array, while "lap" finds the laptop.
        Assert.Equal("[]", await host.GetStringAsync("/Admin/CommissionRule/ProductSearch?term=l"));
        var found = JsonDocument.Parse(await host.GetStringAsync("/Admin/CommissionRule/ProductSearch?term=lap")).RootElement[0];
        var john = (await host.SearchCustomerAsync("john")).ToString();
        await host.SubmitAsync("/Admin/Salesperson/Create", new() { ["CustomerId"] = john, ["StoreId"] = "0", ["AffiliateId"] = "0", ["Active"] = "true" });
        var salesperson = (await host.GridAsync("/Admin/Salesperson/List"))[0].GetProperty("id").ToString();

        Assert.Contains("The rule has been added.", await RuleAsync(host, "10", found.GetProperty("sku").GetString(), salespersonId: salesperson));
        // A category rule with no salesperson.
        Assert.Contains("The rule has been added.", await RuleAsync(host, "20", "", categoryId: "2"));

        Assert.Contains("id=\"sc-grid\"", await host.GetStringAsync("/Admin/CommissionRule/List"));
        // Filtering by John still lists the rule that has no salesperson, after his own product
        // rule.
        Assert.Equal(["Laptop 14\"", "Books"], await TargetsAsync(host, salesperson));
        Assert.Equal(["Books"], await TargetsAsync(host, scopeId: "20"));

        var rule = (await host.GridAsync("/Admin/CommissionRule/List", new() { ["SearchScopeId"] = "20" }))[0].GetProperty("id").ToString();
        // The category rule becomes a product rule by SKU, so its target name changes.
        Assert.Contains("The rule has been updated.", await host.SubmitAsync("/Admin/CommissionRule/Edit", new()
        {
            ["Id"] = rule, ["SalespersonId"] = "0", ["ScopeId"] = "10", ["ProductSkuOrId"] = "BOOK-CS", ["Percent"] = "4", ["Priority"] = "0", ["Active"] = "true"
        }));
        Assert.Equal(["Laptop 14\"", "C# in practice"], await TargetsAsync(host));

        Assert.Contains("The rule has been deleted.", await host.SubmitAsync("/Admin/CommissionRule/Delete", new() { ["id"] = rule }));
        Assert.Equal(["Laptop 14\""], await TargetsAsync(host));
    }

    [Fact]
    public async Task RuleTarget_ResolvesSkuBeforeIdAndRefusesWhatIsNoProductOrCategory()
    {
        using var host = new TestHost();
        string deleted;
        await using (var scope = host.Scope())
        {
            var products = host.Get<IRepository<Product>>(scope);
            var book = products.Table.Single(p => p.Sku == "BOOK-DATA");
            // The book's SKU becomes "1", which could also be read as a product id.
            book.Sku = "1";
            await products.UpdateAsync(book);
            var mouse = products.Table.Single(p => p.Sku == "MOUSE-01");
            // A deleted product must not be matchable by its id.
            mouse.Deleted = true;
            await products.UpdateAsync(mouse);
            deleted = mouse.Id.ToString();
        }

        // The padded " 1 " is trimmed and matched as a SKU, which gives the book rather than
        // product id 1.
        await RuleAsync(host, "10", " 1 ");
        // No product has SKU "3", so the reference falls back to product id 3.
        await RuleAsync(host, "10", "3");
        Assert.Equal(["Data at scale", "C# in practice"], await TargetsAsync(host));

        Assert.Contains("No product matches that SKU or id.", await RuleAsync(host, "10", "no-such-sku"));
        Assert.Contains("No product matches that SKU or id.", await RuleAsync(host, "10", deleted));
        Assert.Contains("Search and pick a product.", await RuleAsync(host, "10", ""));
        Assert.Contains("Select a category.", await RuleAsync(host, "20", "LAPTOP-14"));
        // None of the refused submissions added a rule.
        Assert.Equal(2, (await TargetsAsync(host)).Length);
    }
}
