/*
 * Drives the admin order page's sales-commission panel end to end through TestHost. Each test
 * seeds salespeople and orders, posts the panel's Assign or Recompute form, then checks the
 * notices on the page it is redirected to and the commission rows stored for the order. The
 * expected amounts come from the 90.00 order: a 10% rate gives 9.00 and a 5% rate gives 4.50.
 */
using System.Text.RegularExpressions;
using Nop.Data;
using Nop.Plugin.Misc.SalesCommissions.Domain;

namespace Nop.Plugin.Misc.SalesCommissions.Tests;

public class OrderPanelTests
{
    /// <summary>
    /// The panel tests' order: 90.00 before tax.
    /// </summary>
    private static readonly Dictionary<string, int> Items = new() { ["MOUSE-01"] = 2, ["BOOK-CS"] = 1 };

    /// <summary>
    /// Posts a panel form with the order page's token and returns the order page it redirects to.
    /// </summary>
    private static async Task<string> PanelPostAsync(TestHost host, string action, int orderId, Dictionary<string, string> fields = null)
    {
        // The caller's fields are copied first and orderId is set after them, so orderId always
        // wins over any field of the same name. A null fields argument becomes an empty form.
        var response = await host.PostAsync($"/Admin/OrderCommission/{action}",
            new Dictionary<string, string>(fields ?? new()) { ["orderId"] = orderId.ToString() }, $"/Admin/Order/Edit/{orderId}");
        // The action must redirect back to the order edit page. If it returns content instead,
        // Location is null and the test fails here.
        Assert.Equal($"/Admin/Order/Edit/{orderId}", response.Headers.Location!.OriginalString);
        return await host.GetStringAsync($"/Admin/Order/Edit/{orderId}");
    }

    /// <summary>
    /// The email defaults to empty, so a positive salespersonId picks by id. The tests pass 0 as
    /// the id when they mean to pick by email or to pick nothing.
    /// </summary>
    private static Task<string> AssignAsync(TestHost host, int orderId, int salespersonId, string email = "") =>
        PanelPostAsync(host, "Assign", orderId, new() { ["salespersonId"] = salespersonId.ToString(), ["customerEmail"] = email });

    [Fact]
    public async Task OrderPage_ShowsThePanel_WithNoCommissionOrTheAccruedOne_AndItsForms()
    {
        using var host = new TestHost();
        var john = await host.AddSalespersonAsync("john.smith@example.com", 10);
        var bare = await host.PlaceOrderAsync("wei.chen@example.com", Items);

        // This order was placed without any salesperson, so the panel should offer only the Assign
        // form.
        var page = await host.GetStringAsync($"/Admin/Order/Edit/{bare}");

        Assert.Contains("This order has no salesperson yet.", page);
        Assert.Contains("action=\"/Admin/OrderCommission/Assign\"", page);
        Assert.Contains($"name=\"orderId\" value=\"{bare}\"", page);
        Assert.Contains($"<option value=\"{john}\">john.smith</option>", page);
        Assert.Contains("name=\"salespersonId\"", page);
        Assert.Contains("name=\"customerEmail\"", page);
        Assert.DoesNotContain("/Admin/OrderCommission/Recompute", page);
        // Takes the markup before the panel's marker. If the marker is missing, IndexOf returns -1
        // and the slice throws, which fails the test.
        var before = page[..page.IndexOf("sales-commissions-order-panel")];
        // Equal counts of opening and closing form tags mean no outer form is still open where the
        // panel starts, so the panel's own forms are not nested inside another form.
        Assert.Equal(Regex.Matches(before, "<form").Count, Regex.Matches(before, "</form>").Count);

        // This second order is attributed to john and earns his 10% of 90.00, which the panel
        // shows as $9.00 with john preselected.
        page = await host.GetStringAsync($"/Admin/Order/Edit/{await host.PaidOrderAsync("john.smith@example.com", Items, "wei.chen@example.com")}");

        Assert.Contains("<dd>john.smith</dd>", page);
        Assert.Contains("<dd>$9.00</dd>", page);
        Assert.Contains($"<option selected=\"selected\" value=\"{john}\">john.smith</option>", page);
        Assert.Contains("This order already earned a commission.", page);
        Assert.Contains("action=\"/Admin/OrderCommission/Recompute\"", page);
    }

    [Fact]
    public async Task Assign_OnAPaidOrderWithoutCommission_AccruesAtOnceForThePickedSalesperson()
    {
        using var host = new TestHost();
        var john = await host.AddSalespersonAsync("john.smith@example.com", 10);
        var orderId = await host.PlaceOrderAsync("wei.chen@example.com", Items);
        // The order is already paid before the assignment, so assigning should accrue the
        // commission at once rather than leave it pending.
        await host.OrderActionAsync(orderId, "MarkPaid");

        var page = await AssignAsync(host, orderId, john);

        Assert.Contains("The salesperson has been assigned.", page);
        var row = Assert.Single(await host.RowsAsync(orderId));
        // 10% of 90.00 gives 9; Manual records that the row came from the panel.
        Assert.Equal((john, CommissionStatus.Accrued, AttributionSource.Manual, 9m), (row.SalespersonId, row.Status, row.AttributionSource, row.Amount));
    }

    [Fact]
    public async Task Assign_ByEmailOfACustomerWithACommissionedRole_RegistersAndAssignsThem()
    {
        using var host = new TestHost();
        // Anna is only a customer here. Her salesperson status comes from a role that carries a
        // 12% commission.
        var anna = host.CustomerId("anna.novak@example.com");
        await host.AddRoleCommissionAsync(await host.GiveRoleAsync("anna.novak@example.com", "Sales reps"), 12m);
        var orderId = await host.PlaceOrderAsync("wei.chen@example.com", Items);

        // An id of 0 plus a padded email checks that the email is trimmed and used to find her
        // when no salesperson is picked.
        var page = await AssignAsync(host, orderId, 0, " anna.novak@example.com ");

        Assert.Contains("The salesperson has been assigned.", page);
        Salesperson salesperson;
        await using (var scope = host.Scope())
            salesperson = host.Get<IRepository<Salesperson>>(scope).Table.Single(s => s.CustomerId == anna);
        var row = Assert.Single(await host.RowsAsync(orderId));
        // Pending because this order was never marked paid.
        Assert.Equal((salesperson.Id, CommissionStatus.Pending), (row.SalespersonId, row.Status));
    }

    [Fact]
    public async Task Recompute_AfterARateChange_UsesTheNewRateAndKeepsTheReversedShare()
    {
        using var host = new TestHost();
        var john = await host.AddSalespersonAsync("john.smith@example.com", 10);
        var orderId = await host.PaidOrderAsync("john.smith@example.com", Items, "wei.chen@example.com");
        // Refunding 45 of the 90.00 reverses half of the commission.
        await host.OrderActionAsync(orderId, "Refund", 45);
        // Raises john's default rate from 10 to 20 through the edit form, which must post every
        // field of the salesperson.
        await host.PostAsync("/Admin/Salesperson/Edit", new Dictionary<string, string>
        {
            ["Id"] = john.ToString(), ["DisplayName"] = "john.smith", ["StoreId"] = "0", ["DefaultCommissionPercent"] = "20",
            ["AffiliateId"] = "0", ["IsDefaultForStore"] = "false", ["Active"] = "true"
        }, $"/Admin/Salesperson/Edit/{john}");

        var page = await PanelPostAsync(host, "Recompute", orderId);

        Assert.Contains("The commission has been recomputed.", page);
        var row = Assert.Single(await host.RowsAsync(orderId));
        // The new rate gives 20% of 90 = 18. The reversed half is kept as a share, so 18 × 45/90 =
        // 9 stays reversed and the row remains PartiallyReversed.
        Assert.Equal((18m, 9m, CommissionStatus.PartiallyReversed), (row.Amount, row.ReversedAmount, row.Status));
        Assert.EndsWith("recomputed from live order lines", row.Notes);
    }

    [Fact]
    public async Task Reassign_APendingRow_EditsItInPlace()
    {
        using var host = new TestHost();
        await host.AddSalespersonAsync("john.smith@example.com", 10);
        var maria = await host.AddSalespersonAsync("maria.garcia@example.com", 5);
        // The POS value carries john's customer id, which attributes the unpaid order to john as a
        // pending row.
        var orderId = await host.PlaceOrderAsync("wei.chen@example.com", Items, posValue: host.CustomerId("john.smith@example.com").ToString());

        await AssignAsync(host, orderId, maria);

        // Exactly one row shows that the pending row was edited in place, not replaced.
        var row = Assert.Single(await host.RowsAsync(orderId));
        Assert.Equal((maria, CommissionStatus.Pending, AttributionSource.Manual), (row.SalespersonId, row.Status, row.AttributionSource));
    }

    [Fact]
    public async Task Reassign_AnAccruedRow_ReversesItWithANoteAndAccruesANewOne()
    {
        using var host = new TestHost();
        var john = await host.AddSalespersonAsync("john.smith@example.com", 10);
        var maria = await host.AddSalespersonAsync("maria.garcia@example.com", 5);
        var orderId = await host.PaidOrderAsync("john.smith@example.com", Items, "wei.chen@example.com");

        await AssignAsync(host, orderId, maria);

        var rows = await host.RowsAsync(orderId);
        Assert.Equal(2, rows.Count);
        // John's accrued 9.00 is fully reversed, and the note names the salesperson it moved to.
        Assert.Equal((john, CommissionStatus.Reversed, 9m), (rows[0].SalespersonId, rows[0].Status, rows[0].ReversedAmount));
        Assert.EndsWith($"reassigned to salesperson #{maria}", rows[0].Notes);
        // Maria's new accrued row is 5% of 90 = 4.5.
        Assert.Equal((maria, CommissionStatus.Accrued, AttributionSource.Manual, 4.5m), (rows[1].SalespersonId, rows[1].Status, rows[1].AttributionSource, rows[1].Amount));
    }

    [Fact]
    public async Task Reassign_APaidOutRow_IsRefusedAndChangesNothing()
    {
        using var host = new TestHost();
        var john = await host.AddSalespersonAsync("john.smith@example.com", 10);
        var maria = await host.AddSalespersonAsync("maria.garcia@example.com", 5);
        var orderId = await host.PaidOrderAsync("john.smith@example.com", Items, "wei.chen@example.com");
        // Sets the stored row to PaidOut directly through the repository, in a scope that is
        // disposed before the panel post.
        await using (var scope = host.Scope())
        {
            var repository = host.Get<IRepository<OrderCommission>>(scope);
            var paid = repository.Table.Single(c => c.OrderId == orderId);
            paid.Status = CommissionStatus.PaidOut;
            await repository.UpdateAsync(paid);
        }

        var page = await AssignAsync(host, orderId, maria);

        // A paid-out row blocks the reassignment with this notice.
        Assert.Contains("already paid to the salesperson in a payout and cannot be reassigned.", page);
        // The panel describes the row by its paid-out status.
        Assert.Contains("Paid to the salesperson in a payout.", page);
        var row = Assert.Single(await host.RowsAsync(orderId));
        // The single row still belongs to john with PaidOut status, so the refusal changed
        // nothing.
        Assert.Equal((john, CommissionStatus.PaidOut), (row.SalespersonId, row.Status));
    }

    [Fact]
    public async Task PanelMistakes_AssignWithNothingChosenOrRecomputeWithoutEarnedCommission_OnlyShowANotice()
    {
        using var host = new TestHost();
        await host.AddSalespersonAsync("john.smith@example.com", 10);
        var orderId = await host.PlaceOrderAsync("wei.chen@example.com", Items);

        // Id 0 with an empty email matches no one.
        Assert.Contains("No active salesperson matches.", await AssignAsync(host, orderId, 0));
        // The order has no commission row, so Recompute is refused.
        Assert.Contains("Only an earned commission (not yet paid to the salesperson) can be recomputed.", await PanelPostAsync(host, "Recompute", orderId));
        // Neither mistake wrote a row.
        Assert.Empty(await host.RowsAsync(orderId));
    }
}
