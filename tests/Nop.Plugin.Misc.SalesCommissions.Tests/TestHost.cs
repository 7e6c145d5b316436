using System.Net;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Nop.Plugin.Misc.SalesCommissions.Tests;

/// <summary>
/// The host program on a fresh SQLite file, with a client that keeps cookies and posts forms with their
/// antiforgery token.
/// </summary>
public sealed class TestHost : WebApplicationFactory<Program>
{
    private readonly string _databasePath = Path.Combine(Path.GetTempPath(), $"sc-test-{Guid.NewGuid():N}.db");
    private HttpClient _client;

    protected override void ConfigureWebHost(IWebHostBuilder builder) =>
        builder.UseSetting("ConnectionStrings:Nop", $"Data Source={_databasePath}");

    public HttpClient Client => _client ??= CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });

    public AsyncServiceScope Scope() => Services.CreateAsyncScope();

    public T Get<T>(AsyncServiceScope scope) => scope.ServiceProvider.GetRequiredService<T>();

    public async Task<string> GetStringAsync(string url)
    {
        var response = await Client.GetAsync(url);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return await response.Content.ReadAsStringAsync();
    }

    /// <summary>
    /// Posts the fields with the token of the page at formPage (default: the same url).
    /// </summary>
    public async Task<HttpResponseMessage> PostAsync(string url, IDictionary<string, string> fields, string formPage = "/Admin/Salesperson/Create")
    {
        var page = await GetStringAsync(formPage);
        var token = Regex.Match(page, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;
        var form = new Dictionary<string, string>(fields) { ["__RequestVerificationToken"] = token };
        return await Client.PostAsync(url, new FormUrlEncodedContent(form));
    }

    /// <summary>
    /// The id in the Location of a redirect to ".../Edit/{id}".
    /// </summary>
    public static int RedirectId(HttpResponseMessage response)
    {
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        return int.Parse(response.Headers.Location!.OriginalString.Split('/').Last());
    }

    public int CustomerId(string email)
    {
        using var scope = Services.CreateScope();
        return scope.ServiceProvider.GetRequiredService<Nop.Data.IRepository<Nop.Core.Domain.Customers.Customer>>().Table.Single(c => c.Email == email).Id;
    }

    /// <summary>
    /// Adds a salesperson for the customer through the plug-in's salesperson page; a null percent uses the role rate.
    /// </summary>
    public async Task<int> AddSalespersonAsync(string email, decimal? percent, bool isDefaultForStore = false) =>
        RedirectId(await PostAsync("/Admin/Salesperson/Create", new Dictionary<string, string>
        {
            ["CustomerId"] = CustomerId(email).ToString(),
            ["DisplayName"] = email.Split('@')[0],
            ["StoreId"] = "0",
            ["DefaultCommissionPercent"] = percent?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty,
            ["AffiliateId"] = "0",
            ["IsDefaultForStore"] = isDefaultForStore.ToString(),
            ["Active"] = "true"
        }));

    /// <summary>
    /// Places an order through the host's order page (quantities by SKU); the page publishes OrderPlacedEvent.
    /// </summary>
    public async Task<int> PlaceOrderAsync(string email, IDictionary<string, int> quantities, decimal shipping = 0, decimal discount = 0,
        decimal taxRate = 0, int affiliateId = 0, string posValue = null)
    {
        using var scope = Services.CreateScope();
        var products = scope.ServiceProvider.GetRequiredService<Nop.Data.IRepository<Nop.Core.Domain.Catalog.Product>>().Table.ToList();
        var fields = new Dictionary<string, string>
        {
            ["CustomerId"] = CustomerId(email).ToString(),
            ["Shipping"] = shipping.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["Discount"] = discount.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["TaxRate"] = taxRate.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["AffiliateId"] = affiliateId.ToString(),
            ["PosCustomValue"] = posValue ?? string.Empty
        };
        foreach (var (sku, quantity) in quantities)
            fields[$"Quantities[{products.Single(p => p.Sku == sku).Id}]"] = quantity.ToString();
        return RedirectId(await PostAsync("/Admin/Order/Create", fields, "/Admin/Order/Create"));
    }

    /// <summary>
    /// Posts one of the order page's buttons (MarkPaid, Complete, Cancel, Refund) as the host does.
    /// </summary>
    public async Task OrderActionAsync(int orderId, string action, decimal refundAmount = 0) =>
        RedirectId(await PostAsync($"/Admin/Order/{action}/{orderId}",
            new Dictionary<string, string> { ["amount"] = refundAmount.ToString(System.Globalization.CultureInfo.InvariantCulture) },
            $"/Admin/Order/Edit/{orderId}"));

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        foreach (var file in Directory.GetFiles(Path.GetTempPath(), Path.GetFileName(_databasePath) + "*"))
            File.Delete(file);
    }
}
