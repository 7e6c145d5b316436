/*
 * Drives the commission payout admin pages end to end through a TestHost. Each test seeds
 * salespeople and paid, refunded or unpaid orders, then posts the Create form in preview or
 * confirm mode. It then posts MarkPaid or Void and checks both the rendered pages and the
 * OrderCommission and CommissionPayout rows read straight from their repositories. Every payout
 * period runs from today's local date to the same date, so commissions accrued during the test
 * fall inside it unless a test moves them.
 */
using System.Net;
using Nop.Data;
using Nop.Plugin.Misc.SalesCommissions.Domain;
using Nop.Plugin.Misc.SalesCommissions.Services;
using UglyToad.PdfPig;

namespace Nop.Plugin.Misc.SalesCommissions.Tests;

public class PayoutTests
{
    private const string CreateUrl = "/Admin/CommissionPayout/Create";
    private const string John = "john.smith@example.com";
    private const string Maria = "maria.garcia@example.com";
    private const string NotDraft = "Only a draft payout can be modified.";

    /// <summary>
    /// Formatted the way a date input posts it; being static, it is taken once for the whole class.
    /// </summary>
    private static readonly string Today = DateTime.Now.ToString("yyyy-MM-dd");

    /// <summary>
    /// The button name is sent as both key and value, so the controller can tell whether "preview"
    /// or "confirm-create" was pressed.
    /// </summary>
    private static Task<HttpResponseMessage> PostCreateAsync(TestHost host, int salespersonId, string button, string start, string end) =>
        host.PostAsync(CreateUrl, new Dictionary<string, string>
        {
            ["SalespersonId"] = salespersonId.ToString(), ["PeriodStart"] = start, ["PeriodEnd"] = end, [button] = button
        }, CreateUrl);

    /// <summary>The preview's four figures: count, net, adjustments and suggested total.</summary>
    private static async Task<string[]> PreviewAsync(TestHost host, int salespersonId)
    {
        var page = await (await PostCreateAsync(host, salespersonId, "preview", Today, Today)).Content.ReadAsStringAsync();
        // A preview refused for bad input has no confirm-create button, as the last test shows, so
        // that case fails here before any figures are compared.
        Assert.Contains("name=\"confirm-create\"", page);
        // Captures the text of each td that follows a th, skipping an optional strong tag, so
        // markup like </th> <td><strong>$122.50 yields "$122.50"; the matches keep page order.
        return System.Text.RegularExpressions.Regex.Matches(page, @"</th>\s*<td>(?:<strong>)?([^<]*)").Select(m => m.Groups[1].Value).ToArray();
    }

    /// <summary>
    /// Confirms a payout for today and returns the id that TestHost.RedirectId reads from the
    /// response.
    /// </summary>
    private static async Task<int> CreateAsync(TestHost host, int salespersonId) =>
        TestHost.RedirectId(await PostCreateAsync(host, salespersonId, "confirm-create", Today, Today));

    /// <summary>Posts MarkPaid or Void and returns the payout page it lands on.</summary>
    private static async Task<string> ActAsync(TestHost host, int payoutId, string action, string reference = null)
    {
        // Reference is sent only when given, so Void posts an empty form.
        var fields = reference is null ? new Dictionary<string, string>() : new Dictionary<string, string> { ["Reference"] = reference };
        // The outcome message, whether success or refusal, is read from the Edit page fetched
        // next, so refused actions also return a page to search.
        TestHost.RedirectId(await host.PostAsync($"/Admin/CommissionPayout/{action}/{payoutId}", fields, CreateUrl));
        return await host.GetStringAsync($"/Admin/CommissionPayout/Edit/{payoutId}");
    }

    private static (List<OrderCommission> Rows, List<CommissionPayout> Payouts) Load(TestHost host)
    {
        using var scope = host.Scope();
        // Ordered by Id, so index 0 is the first row or payout the test created; one scope serves
        // both reads.
        return (host.Get<IRepository<OrderCommission>>(scope).Table.OrderBy(c => c.Id).ToList(),
            host.Get<IRepository<CommissionPayout>>(scope).Table.OrderBy(p => p.Id).ToList());
    }

    [Fact]
    public async Task Payout_PreviewCreateAndMarkPaid_SettlesTheRowsAndExportsTheStatement()
    {
        using var host = new TestHost();
        var john = await host.AddSalespersonAsync(John, 10m);
        await host.AddSalespersonAsync(Maria, 5m);
        await host.PaidOrderAsync(John, new() { ["LAPTOP-14"] = 1 });
        var mouse = await host.PaidOrderAsync(John, new() { ["MOUSE-01"] = 2 });
        await host.OrderActionAsync(mouse, "Refund", 25m);
        await host.PaidOrderAsync(Maria, new() { ["BOOK-CS"] = 2 });

        // John earns 10%: the laptop's 120.00 plus the mouse's 5.00, less 2.50 reversed by
        // refunding 25.00 of its 50.00, gives 122.50 over two rows; Maria's order is not his.
        Assert.Equal(new[] { "2", "$122.50", "$0.00", "$122.50" }, await PreviewAsync(host, john));
        var id = await CreateAsync(host, john);
        // Both of John's rows join the new payout, and Maria's row stays unassigned.
        Assert.Equal(new int?[] { id, id, null }, Load(host).Rows.Select(c => c.PayoutId));
        // The reference is posted with spaces around it, and the checks below expect it stored
        // trimmed.
        var page = await ActAsync(host, id, "MarkPaid", " WIRE-77 ");

        Assert.Contains("The payout has been marked as paid.", page);
        var (rows, payouts) = Load(host);
        Assert.Equal((PayoutStatus.Paid, "WIRE-77", 122.5m), (payouts[0].Status, payouts[0].Reference, payouts[0].TotalAmount));
        // Marking the payout paid moves only its own rows to PaidOut.
        Assert.Equal(new[] { CommissionStatus.PaidOut, CommissionStatus.PaidOut, CommissionStatus.Accrued }, rows.Select(c => c.Status));
        var csv = await host.GetStringAsync($"/Admin/CommissionPayout/ExportCsv/{id}");
        // Line endings are normalized first so the two-line header matches; the salesperson is
        // shown by the email's local part.
        Assert.Contains($"\"Payout #{id} statement\"\r\n\"Salesperson: john.smith\"", csv.ReplaceLineEndings("\r\n"));
        Assert.Contains("\"Reference: WIRE-77\"", csv);
        Assert.EndsWith("\"Payout total\",\"$122.50\"", csv.TrimEnd());
        // PdfPig reads the first page's text back to check the same figures the CSV carries.
        using var pdf = PdfDocument.Open(await host.Client.GetByteArrayAsync($"/Admin/CommissionPayout/ExportPdf/{id}"));
        var text = pdf.GetPage(1).Text;
        Assert.Contains($"Payout #{id} statement", text);
        Assert.Contains("Reference: WIRE-77", text);
        Assert.Contains("Payout total: $122.50", text);
    }

    [Fact]
    public async Task Preview_TakesTheUnsettledRowsOfThePeriodAndStoreOnly()
    {
        using var host = new TestHost();
        var john = await host.AddSalespersonAsync(John, 10m);
        await host.PaidOrderAsync(John, new() { ["LAPTOP-14"] = 1 });
        var earlier = await host.PaidOrderAsync(John, new() { ["MOUSE-01"] = 2 });
        var otherStore = await host.PaidOrderAsync(John, new() { ["BOOK-CS"] = 1 });
        // Placed but not paid, and tied to John through posValue; it must stay out of the preview.
        await host.PlaceOrderAsync("anna.novak@example.com", new Dictionary<string, int> { ["BOOK-DATA"] = 1 }, posValue: host.CustomerId(John).ToString());
        await using (var scope = host.Scope())
        {
            var repository = host.Get<IRepository<OrderCommission>>(scope);
            var rows = repository.Table.ToList();
            // Moved three days back, outside today's period.
            rows.Single(c => c.OrderId == earlier).AccruedOnUtc = DateTime.UtcNow.AddDays(-3);
            // Moved to store 2: the web preview still counts it, while the store-1 service call
            // below does not.
            rows.Single(c => c.OrderId == otherStore).StoreId = 2;
            foreach (var row in rows)
                await repository.UpdateAsync(row);
        }

        var allStores = await PreviewAsync(host, john);
        await using var serviceScope = host.Scope();
        // Calls the service directly for store 1 with a UTC window of one hour either side of now.
        var storeOne = await host.Get<ICommissionPayoutService>(serviceScope).PreviewAsync(john, 1, DateTime.UtcNow.AddHours(-1), DateTime.UtcNow.AddHours(1));

        // The laptop's 120.00 plus one BOOK-CS at 4.00 makes 124.00; the back-dated mouse and the
        // unpaid order are left out.
        Assert.Equal(new[] { "2", "$124.00", "$0.00", "$124.00" }, allStores);
        Assert.Equal(120m, Assert.Single(storeOne.Commissions).Amount);
    }

    [Fact]
    public async Task Void_ReturnsTheRowsToThePayablePool()
    {
        using var host = new TestHost();
        var john = await host.AddSalespersonAsync(John, 10m);
        await host.PaidOrderAsync(John, new() { ["LAPTOP-14"] = 1 });
        var id = await CreateAsync(host, john);
        // A count of 0 shows that the draft payout holds the laptop row.
        Assert.Equal("0", (await PreviewAsync(host, john))[0]);

        var page = await ActAsync(host, id, "Void");

        Assert.Contains("The payout has been voided; its commissions are payable again.", page);
        var (rows, payouts) = Load(host);
        Assert.Equal((PayoutStatus.Void, (int?)null, CommissionStatus.Accrued), (payouts[0].Status, rows[0].PayoutId, rows[0].Status));
        // After the void, the same 120.00 row is offered again.
        Assert.Equal(new[] { "1", "$120.00", "$0.00", "$120.00" }, await PreviewAsync(host, john));
    }

    [Fact]
    public async Task MarkPaid_AbsorbsPendingAdjustmentsOldestFirst()
    {
        using var host = new TestHost();
        var john = await host.AddSalespersonAsync(John, 10m);
        var laptop = await host.PaidOrderAsync(John, new() { ["LAPTOP-14"] = 1 });
        var mouse = await host.PaidOrderAsync(John, new() { ["MOUSE-01"] = 2 });
        // The first payout settles the laptop's 120.00 and the mouse's 5.00 in full.
        await ActAsync(host, await CreateAsync(host, john), "MarkPaid", "R1");
        // Refunding 120.00 of the 1,200.00 laptop reverses 12.00 of its commission after payout.
        await host.OrderActionAsync(laptop, "Refund", 120m);
        // Refunding 10.00 of the 50.00 mouse reverses 1.00, which makes 13.00 pending in all.
        await host.OrderActionAsync(mouse, "Refund", 10m);
        // The new sale of two BOOK-DATA earns 11.00.
        await host.PaidOrderAsync(John, new() { ["BOOK-DATA"] = 2 });

        // One row at 11.00 against 13.00 pending; the suggested total shows 0.00, not -2.00.
        Assert.Equal(new[] { "1", "$11.00", "$13.00", "$0.00" }, await PreviewAsync(host, john));
        var id = await CreateAsync(host, john);
        await ActAsync(host, id, "MarkPaid", "R2");

        var (rows, payouts) = Load(host);
        Assert.Equal(0m, payouts.Single(p => p.Id == id).TotalAmount);
        // The laptop's 12 is older than the mouse's 1: the 11 paid goes to it first.
        Assert.Equal(new[] { 11m, 0m, 0m }, rows.Select(c => c.ReversedAmountSettled));
        // 13.00 less the 11.00 absorbed leaves 2.00 pending.
        Assert.Equal("$2.00", (await PreviewAsync(host, john))[2]);
    }

    [Fact]
    public async Task PaidOrVoidPayout_RefusesMarkPaidAndVoid()
    {
        using var host = new TestHost();
        var john = await host.AddSalespersonAsync(John, 10m);
        await host.PaidOrderAsync(John, new() { ["LAPTOP-14"] = 1 });
        var paid = await CreateAsync(host, john);
        await ActAsync(host, paid, "MarkPaid", "R1");
        await host.PaidOrderAsync(John, new() { ["MOUSE-01"] = 2 });
        // Only the mouse row is still free, so this second payout holds it.
        var voided = await CreateAsync(host, john);
        await ActAsync(host, voided, "Void");

        // Each refused action must leave statuses, references and row links as they were, which
        // the checks below confirm.
        Assert.Contains(NotDraft, await ActAsync(host, paid, "Void"));
        Assert.Contains(NotDraft, await ActAsync(host, paid, "MarkPaid", "R2"));
        Assert.Contains(NotDraft, await ActAsync(host, voided, "MarkPaid", "R3"));

        var (rows, payouts) = Load(host);
        Assert.Equal(new[] { (PayoutStatus.Paid, "R1"), (PayoutStatus.Void, null) }, payouts.Select(p => (p.Status, p.Reference)));
        Assert.Equal(new[] { (CommissionStatus.PaidOut, (int?)paid), (CommissionStatus.Accrued, null) }, rows.Select(c => (c.Status, c.PayoutId)));
    }

    [Fact]
    public async Task Create_WithoutInputsOrWithNothingToSettle_CreatesNoPayout()
    {
        using var host = new TestHost();
        var john = await host.AddSalespersonAsync(John, 10m);

        // An empty PeriodStart fails validation, and the form comes back without a confirm button.
        var missing = await (await PostCreateAsync(host, john, "preview", "", Today)).Content.ReadAsStringAsync();
        // The inputs are valid but there are no rows, so confirming redirects back to Create with
        // a message instead of making an empty payout.
        var nothing = await PostCreateAsync(host, john, "confirm-create", Today, Today);

        Assert.Contains("<li>Select the salesperson and the period.</li>", missing);
        Assert.DoesNotContain("name=\"confirm-create\"", missing);
        Assert.Equal((HttpStatusCode.Redirect, CreateUrl), (nothing.StatusCode, nothing.Headers.Location!.OriginalString));
        Assert.Contains("Nothing to settle in that period.", await host.GetStringAsync(CreateUrl));
        Assert.Empty(Load(host).Payouts);
    }
}
