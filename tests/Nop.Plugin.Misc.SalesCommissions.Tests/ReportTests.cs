/*
 * Checks the commission report's JSON List and Totals actions and its CSV and PDF exports, all
 * posted with the same filter form built by Filter. Tests seed salespeople and orders through
 * TestHost and sometimes rewrite OrderCommission rows in the repository to place them in time.
 * They then compare formatted money and status text. The CSV is read as bytes so its UTF-8 byte
 * order mark can be checked before splitting, and PDFs are read back with PdfPig. Payouts are made
 * through the payout form so the paid-out and draft buckets have rows.
 */
using System.Text;
using System.Text.Json;
using Nop.Data;
using Nop.Plugin.Misc.SalesCommissions.Domain;
using UglyToad.PdfPig;

namespace Nop.Plugin.Misc.SalesCommissions.Tests;

public class ReportTests
{
    private const string IndexUrl = "/Admin/CommissionReport/Index";
    private const string John = "john.smith@example.com";
    private const string Maria = "maria.garcia@example.com";

    /// <summary>
    /// Zero ids and empty dates leave that filter unset, as the unfiltered Totals call shows; the
    /// first page of 15 rows is requested.
    /// </summary>
    private static Dictionary<string, string> Filter(int salespersonId = 0, int statusId = 0, string from = "", string to = "") => new()
    {
        ["SearchSalespersonId"] = salespersonId.ToString(),
        ["SearchStatusId"] = statusId.ToString(),
        ["SearchStartDate"] = from,
        ["SearchEndDate"] = to,
        ["Page"] = "1",
        ["PageSize"] = "15"
    };

    private static async Task<HttpResponseMessage> PostAsync(TestHost host, string action, Dictionary<string, string> fields) =>
        await host.PostAsync($"/Admin/CommissionReport/{action}", fields, IndexUrl);

    private static async Task<JsonElement> JsonAsync(TestHost host, string action, Dictionary<string, string> fields) =>
        JsonDocument.Parse(await (await PostAsync(host, action, fields)).Content.ReadAsStringAsync()).RootElement;

    private static async Task<string[]> CsvLinesAsync(TestHost host, Dictionary<string, string> fields)
    {
        var bytes = await (await PostAsync(host, "ExportCsv", fields)).Content.ReadAsByteArrayAsync();
        // The export starts with the three-byte UTF-8 preamble, which is stripped before decoding
        // so the first line compares exactly.
        Assert.Equal(Encoding.UTF8.GetPreamble(), bytes[..3]);
        // Splitting on Environment.NewLine leaves an empty last element after the final newline,
        // which the CSV test expects.
        return Encoding.UTF8.GetString(bytes[3..]).Split(Environment.NewLine);
    }

    private static string PdfText(byte[] pdf)
    {
        using var document = PdfDocument.Open(pdf);
        // The text of every page is joined, so content that spills onto a later page is still
        // found.
        return string.Join("\n", document.GetPages().Select(page => page.Text));
    }

    private static string[] Totals(JsonElement totals) =>
        new[] { "accruedText", "reversedText", "netText", "paidOutText", "payableText", "pendingAdjustmentsText" }
            .Select(name => totals.GetProperty(name).GetString()).ToArray();

    private static async Task<int> PayoutAsync(TestHost host, int salespersonId, bool markPaid)
    {
        // Uses the same local-date period as the payout tests, so today's commissions are taken.
        var today = DateTime.Now.ToString("yyyy-MM-dd");
        var id = TestHost.RedirectId(await host.PostAsync("/Admin/CommissionPayout/Create", new Dictionary<string, string>
        {
            ["SalespersonId"] = salespersonId.ToString(), ["PeriodStart"] = today, ["PeriodEnd"] = today, ["confirm-create"] = "confirm-create"
        }, "/Admin/CommissionPayout/Create"));
        // Without markPaid the payout stays a draft and holds its rows out of payable.
        if (markPaid)
            await host.PostAsync($"/Admin/CommissionPayout/MarkPaid/{id}", new Dictionary<string, string> { ["reference"] = "R" }, $"/Admin/CommissionPayout/Edit/{id}");
        return id;
    }

    [Fact]
    public async Task Report_ShowsTheFilteredRowsAndTheirTotals()
    {
        using var host = new TestHost();
        await host.AddSalespersonAsync(John, 10m);
        var maria = await host.AddSalespersonAsync(Maria, 5m);
        await host.PaidOrderAsync(John, new() { ["LAPTOP-14"] = 1 });
        var order = await host.PaidOrderAsync(Maria, new() { ["BOOK-CS"] = 2 });

        var page = await host.GetStringAsync(IndexUrl);
        var list = await JsonAsync(host, "List", Filter(maria));
        var totals = await JsonAsync(host, "Totals", Filter(maria));

        // The host runs in trial mode, and that mode also puts a DEMO mark on the exports.
        Assert.Contains("Trial mode: exports carry a DEMO mark.", page);
        Assert.Contains("action=\"/Admin/CommissionReport/ExportPdf\"", page);
        var row = Assert.Single(list.GetProperty("data").EnumerateArray());
        // Maria's 5% of 80.00 for two BOOK-CS is 4.00, and John's laptop is filtered out.
        Assert.Equal((order, "maria.garcia", "$80.00", "5%", "$4.00", "Earned"), (row.GetProperty("orderId").GetInt32(), row.GetProperty("salespersonName").GetString(),
            row.GetProperty("baseText").GetString(), row.GetProperty("percentText").GetString(), row.GetProperty("netText").GetString(), row.GetProperty("statusPlainText").GetString()));
        // Nothing has been paid or reversed, so accrued, net and payable are all 4.00.
        Assert.Equal(new[] { "$4.00", "$0.00", "$4.00", "$0.00", "$4.00", "$0.00" }, Totals(totals));
    }

    [Fact]
    public async Task ExportCsv_WritesTheStatementOfTheFilter()
    {
        using var host = new TestHost();
        var john = await host.AddSalespersonAsync(John, 10m);
        await host.AddSalespersonAsync(Maria, 5m);
        var laptop = await host.PaidOrderAsync(John, new() { ["LAPTOP-14"] = 1 });
        var mouse = await host.PaidOrderAsync(John, new() { ["MOUSE-01"] = 2 });
        await host.OrderActionAsync(mouse, "Refund", 25m);
        await host.PaidOrderAsync(Maria, new() { ["BOOK-CS"] = 2 });

        var lines = await CsvLinesAsync(host, Filter(john));

        // In trial mode the DEMO line comes first, then the title and the filtered salesperson.
        Assert.Equal(new[] { "\"DEMO\"", "\"Commission statement\"", "\"Salesperson: john.smith\"" }, lines[..3]);
        Assert.StartsWith("\"Generated on: ", lines[3]);
        Assert.Equal("\"Order\",\"Accrued on\",\"Salesperson\",\"Base\",\"%\",\"Amount\",\"Reversed\",\"Net\",\"Status\"", lines[5]);
        // The mouse row comes before the older laptop row: refunding 25.00 of 50.00 halves its
        // 5.00 commission.
        Assert.Matches($"^\"{mouse}\",\"[0-9-]+ [0-9:]+\",\"john.smith\",\"\\$50.00\",\"10%\",\"\\$5.00\",\"\\$2.50\",\"\\$2.50\",\"Partially reversed\"$", lines[6]);
        Assert.EndsWith($",\"john.smith\",\"$1,200.00\",\"10%\",\"$120.00\",\"$0.00\",\"$120.00\",\"Accrued\"", lines[7]);
        Assert.StartsWith($"\"{laptop}\",", lines[7]);
        // A blank separator, five totals and the empty string left by the final newline: 125.00
        // accrued less 2.50 reversed is 122.50.
        Assert.Equal(new[] { "", "\"Total accrued\",\"$125.00\"", "\"Total reversed\",\"$2.50\"", "\"Total net\",\"$122.50\"",
            "\"Total paid out\",\"$0.00\"", "\"Total payable\",\"$122.50\"", "" }, lines[8..]);
    }

    [Fact]
    public async Task ExportPdf_IsAPdfWithTheTitleColumnsTotalsAndDemoMark()
    {
        using var host = new TestHost();
        var john = await host.AddSalespersonAsync(John, 10m);
        await host.PaidOrderAsync(John, new() { ["LAPTOP-14"] = 1 });

        var response = await PostAsync(host, "ExportPdf", Filter(john));

        Assert.Equal("application/pdf", response.Content.Headers.ContentType!.MediaType);
        var text = PdfText(await response.Content.ReadAsByteArrayAsync());
        // Column headers, the laptop's base and status, the totals and the trial mark must all
        // appear somewhere in the extracted text.
        foreach (var expected in new[] { "Commission statement", "Salesperson: john.smith", "Generated on: ", "Order", "Accrued on", "Salesperson", "Base", "%",
                     "Amount", "Reversed", "Net", "Status", "$1,200.00", "Accrued", "Total accrued: $120.00", "Total payable: $120.00", "DEMO" })
            Assert.Contains(expected, text);
    }

    [Fact]
    public async Task Totals_PutEachStatusInItsBucket()
    {
        using var host = new TestHost();
        var john = await host.AddSalespersonAsync(John, 10m);
        var paid = await host.PaidOrderAsync(John, new() { ["LAPTOP-14"] = 1 });
        // The laptop's 120.00 is paid out.
        await PayoutAsync(host, john, markPaid: true);
        // This refund comes after the payout, so its 12.00 reversal is left as a pending
        // adjustment.
        await host.OrderActionAsync(paid, "Refund", 120m);
        await host.PaidOrderAsync(John, new() { ["BOOK-DATA"] = 2 });
        // BOOK-DATA's 11.00 is held in a draft payout.
        await PayoutAsync(host, john, markPaid: false);
        var partial = await host.PaidOrderAsync(John, new() { ["MOUSE-01"] = 2 });
        // Half of the mouse's 5.00 is reversed.
        await host.OrderActionAsync(partial, "Refund", 25m);
        var cancelled = await host.PaidOrderAsync(John, new() { ["BOOK-CS"] = 1 });
        // Cancelling reverses all of BOOK-CS's 4.00.
        await host.OrderActionAsync(cancelled, "Cancel");
        // An unpaid order adds nothing to accrued.
        await host.PlaceOrderAsync("anna.novak@example.com", new Dictionary<string, int> { ["BOOK-CS"] = 1 }, posValue: host.CustomerId(John).ToString());

        var totals = await JsonAsync(host, "Totals", Filter());

        // Paid out 120 less 12 reversed after payout, 11 in a draft, 5 less 2.50, 4 cancelled, one pending.
        Assert.Equal(new[] { "$140.00", "$18.50", "$121.50", "$108.00", "$2.50", "$12.00" }, Totals(totals));
        // Status id 10 matches none of these rows, so every bucket is zero.
        Assert.Equal(new[] { "$0.00", "$0.00", "$0.00", "$0.00", "$0.00", "$0.00" }, Totals(await JsonAsync(host, "Totals", Filter(statusId: 10))));
    }

    [Fact]
    public async Task DateRange_CoversTheWholeEndDayAndNothingAfter()
    {
        using var host = new TestHost();
        await host.AddSalespersonAsync(John, 10m);
        // Local creation times keyed by order id: one minute before the day, thirty seconds before
        // its end, and thirty seconds after it.
        var created = new Dictionary<int, DateTime>
        {
            [await host.PaidOrderAsync(John, new() { ["BOOK-CS"] = 1 })] = new(2024, 3, 9, 23, 59, 0),
            [await host.PaidOrderAsync(John, new() { ["LAPTOP-14"] = 1 })] = new(2024, 3, 10, 23, 59, 30),
            [await host.PaidOrderAsync(John, new() { ["MOUSE-01"] = 2 })] = new(2024, 3, 11, 0, 0, 30)
        };
        await using (var scope = host.Scope())
        {
            var repository = host.Get<IRepository<OrderCommission>>(scope);
            foreach (var commission in repository.Table.ToList())
            {
                // Written as UTC converted from the local times; each commission's OrderId must be
                // one of the three keys.
                commission.CreatedOnUtc = TimeZoneInfo.ConvertTimeToUtc(created[commission.OrderId], TimeZoneInfo.Local);
                await repository.UpdateAsync(commission);
            }
        }
        // A one-day filter that must take 23:59:30 on the 10th and drop both the 9th's 23:59 and
        // the 11th's 00:00:30.
        var day = Filter(from: "2024-03-10", to: "2024-03-10");

        var list = await JsonAsync(host, "List", day);
        var csv = await CsvLinesAsync(host, day);
        // A range after every seeded time, used for the empty cases.
        var empty = Filter(from: "2024-03-12", to: "2024-03-31");

        var order = created.Single(c => c.Value.Day == 10).Key;
        Assert.Equal(order, Assert.Single(list.GetProperty("data").EnumerateArray()).GetProperty("orderId").GetInt32());
        // Only the laptop's 120.00 falls on that day.
        Assert.Equal("$120.00", (await JsonAsync(host, "Totals", day)).GetProperty("accruedText").GetString());
        Assert.Single(csv, line => line.StartsWith($"\"{order}\","));
        Assert.Equal(14, csv.Length);
        Assert.Equal(0, (await JsonAsync(host, "List", empty)).GetProperty("recordsTotal").GetInt32());
        Assert.Contains("No commissions match the filters.", PdfText(await (await PostAsync(host, "ExportPdf", empty)).Content.ReadAsByteArrayAsync()));
    }
}
