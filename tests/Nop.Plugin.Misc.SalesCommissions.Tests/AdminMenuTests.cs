/*
 * Fetches the admin home page through an in-process test host and checks for the Sales Commissions
 * heading and a link to each of its six pages.
 */
namespace Nop.Plugin.Misc.SalesCommissions.Tests;

public class AdminMenuTests
{
    [Fact]
    public async Task Admin_ListsTheSalesCommissionsMenuWithItsSixEntries()
    {
        using var host = new TestHost();

        var page = await host.GetStringAsync("/Admin");

        Assert.Contains("Sales Commissions", page);
        foreach (var url in new[] { "/Admin/Salesperson/List", "/Admin/RoleCommission/List", "/Admin/CommissionRule/List", "/Admin/CommissionReport/Index", "/Admin/CommissionPayout/List", "/Admin/SalesCommissionsConfiguration/Configure" })
            Assert.Contains($"href=\"{url}\"", page);
    }
}
