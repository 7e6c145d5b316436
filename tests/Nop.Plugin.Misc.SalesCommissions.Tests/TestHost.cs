using System.Globalization;
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Customers;
using Nop.Data;
using Nop.Plugin.Misc.SalesCommissions.Domain;
using Nop.Plugin.Misc.SalesCommissions.Licensing;
using Nop.Services.Configuration;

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
        return scope.ServiceProvider.GetRequiredService<IRepository<Customer>>().Table.Single(c => c.Email == email).Id;
    }

    /// <summary>
    /// Posts a form and returns the page the user sees next: the redirect target or the re-rendered form.
    /// </summary>
    public async Task<string> SubmitAsync(string url, Dictionary<string, string> fields)
    {
        var response = await PostAsync(url, fields);
        return response.StatusCode == HttpStatusCode.Redirect
            ? await GetStringAsync(response.Headers.Location!.OriginalString)
            : await response.Content.ReadAsStringAsync();
    }

    /// <summary>
    /// The rows of a JSON grid, as the list page's script posts for them.
    /// </summary>
    public async Task<JsonElement[]> GridAsync(string url, Dictionary<string, string> filters = null)
    {
        var response = await PostAsync(url, new Dictionary<string, string>(filters ?? new()) { ["Page"] = "1", ["PageSize"] = "15" });
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement.GetProperty("data").EnumerateArray().ToArray();
    }

    /// <summary>
    /// The id the customer search offers for the term (its first suggestion).
    /// </summary>
    public async Task<int> SearchCustomerAsync(string term) =>
        JsonDocument.Parse(await GetStringAsync($"/Admin/Salesperson/SearchCustomers?term={term}")).RootElement[0].GetProperty("value").GetInt32();

    /// <summary>
    /// The plug-in settings of the store (0: as saved for all stores).
    /// </summary>
    public async Task<SalesCommissionsSettings> LoadSettingsAsync(int storeId = 0)
    {
        await using var scope = Scope();
        return await Get<ISettingService>(scope).LoadSettingAsync<SalesCommissionsSettings>(storeId);
    }

    /// <summary>
    /// Changes the plug-in settings as saved for all stores and drops the cached license status.
    /// </summary>
    public async Task ConfigureAsync(Action<SalesCommissionsSettings> change)
    {
        await using var scope = Scope();
        var settingService = Get<ISettingService>(scope);
        var settings = await settingService.LoadSettingAsync<SalesCommissionsSettings>();
        change(settings);
        await settingService.SaveSettingAsync(settings);
        Get<ISalesCommissionsLicenseService>(scope).InvalidateCache();
    }

    /// <summary>
    /// Adds a salesperson on the plug-in's salesperson page; a null percent leaves the rate to rules and roles.
    /// </summary>
    public async Task<int> AddSalespersonAsync(string email, decimal? percent, int affiliateId = 0, bool isDefaultForStore = false) =>
        RedirectId(await PostAsync("/Admin/Salesperson/Create", new Dictionary<string, string>
        {
            ["CustomerId"] = CustomerId(email).ToString(),
            ["DisplayName"] = email.Split('@')[0],
            ["StoreId"] = "0",
            ["DefaultCommissionPercent"] = percent.HasValue ? Text(percent.Value) : string.Empty,
            ["AffiliateId"] = affiliateId.ToString(),
            ["IsDefaultForStore"] = isDefaultForStore.ToString(),
            ["Active"] = "true"
        }));

    /// <summary>
    /// Gives the customer a role (created when missing) and returns the role's id.
    /// </summary>
    public async Task<int> GiveRoleAsync(string email, string roleName)
    {
        await using var scope = Scope();
        var roles = Get<IRepository<CustomerRole>>(scope);
        var role = roles.Table.FirstOrDefault(r => r.Name == roleName);
        if (role == null)
        {
            role = new CustomerRole { Name = roleName, SystemName = roleName.Replace(" ", string.Empty) };
            await roles.InsertAsync(role);
        }

        await Get<IRepository<CustomerCustomerRoleMapping>>(scope)
            .InsertAsync(new CustomerCustomerRoleMapping { CustomerId = CustomerId(email), CustomerRoleId = role.Id });
        return role.Id;
    }

    /// <summary>
    /// Adds a role commission on the plug-in's role commission page.
    /// </summary>
    public async Task AddRoleCommissionAsync(int roleId, decimal percent, int priority = 0) =>
        RedirectId(await PostAsync("/Admin/RoleCommission/Create", new Dictionary<string, string>
        {
            ["CustomerRoleId"] = roleId.ToString(),
            ["Percent"] = Text(percent),
            ["Priority"] = priority.ToString(),
            ["Active"] = "true"
        }, "/Admin/RoleCommission/Create"));

    /// <summary>
    /// Adds an override rule on the plug-in's rule page: a product by SKU, or a category by id.
    /// </summary>
    public async Task AddRuleAsync(decimal percent, string sku = null, int categoryId = 0, int salespersonId = 0, int priority = 0) =>
        RedirectId(await PostAsync("/Admin/CommissionRule/Create", new Dictionary<string, string>
        {
            ["SalespersonId"] = salespersonId.ToString(),
            ["ScopeId"] = sku != null ? "10" : "20",
            ["ProductSkuOrId"] = sku ?? string.Empty,
            ["CategoryId"] = categoryId.ToString(),
            ["Percent"] = Text(percent),
            ["Priority"] = priority.ToString(),
            ["Active"] = "true"
        }, "/Admin/CommissionRule/Create"));

    /// <summary>
    /// Places an order through the host's order page (quantities by SKU); the page publishes OrderPlacedEvent.
    /// </summary>
    public async Task<int> PlaceOrderAsync(string email, IDictionary<string, int> quantities, decimal shipping = 0, decimal discount = 0,
        decimal taxRate = 0, int affiliateId = 0, string posValue = null)
    {
        using var scope = Services.CreateScope();
        var products = scope.ServiceProvider.GetRequiredService<IRepository<Nop.Core.Domain.Catalog.Product>>().Table.ToList();
        var fields = new Dictionary<string, string>
        {
            ["CustomerId"] = CustomerId(email).ToString(),
            ["Shipping"] = Text(shipping),
            ["Discount"] = Text(discount),
            ["TaxRate"] = Text(taxRate),
            ["AffiliateId"] = affiliateId.ToString(),
            ["PosCustomValue"] = posValue ?? string.Empty
        };
        foreach (var (sku, quantity) in quantities)
            fields[$"Quantities[{products.Single(p => p.Sku == sku).Id}]"] = quantity.ToString();
        return RedirectId(await PostAsync("/Admin/Order/Create", fields, "/Admin/Order/Create"));
    }

    /// <summary>
    /// Places an order sold at the till by the seller (by default for Anna Novak) and marks it paid.
    /// </summary>
    public async Task<int> PaidOrderAsync(string seller, Dictionary<string, int> quantities, string email = "anna.novak@example.com")
    {
        var orderId = await PlaceOrderAsync(email, quantities, posValue: CustomerId(seller).ToString());
        await OrderActionAsync(orderId, "MarkPaid");
        return orderId;
    }

    /// <summary>
    /// Posts one of the order page's buttons (MarkPaid, Complete, Cancel, Refund) as the host does.
    /// </summary>
    public async Task OrderActionAsync(int orderId, string action, decimal refundAmount = 0) =>
        RedirectId(await PostAsync($"/Admin/Order/{action}/{orderId}",
            new Dictionary<string, string> { ["amount"] = Text(refundAmount) },
            $"/Admin/Order/Edit/{orderId}"));

    /// <summary>
    /// The order's ledger rows, oldest first.
    /// </summary>
    public async Task<IList<OrderCommission>> RowsAsync(int orderId)
    {
        await using var scope = Scope();
        return Get<IRepository<OrderCommission>>(scope).Table.Where(c => c.OrderId == orderId).OrderBy(c => c.Id).ToList();
    }

    /// <summary>
    /// A ledger row's lines, in order item order.
    /// </summary>
    public async Task<IList<OrderCommissionLine>> LinesAsync(int orderCommissionId)
    {
        await using var scope = Scope();
        return Get<IRepository<OrderCommissionLine>>(scope).Table.Where(l => l.OrderCommissionId == orderCommissionId).OrderBy(l => l.OrderItemId).ToList();
    }

    private static string Text(decimal value) => value.ToString(CultureInfo.InvariantCulture);

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        foreach (var file in Directory.GetFiles(Path.GetTempPath(), Path.GetFileName(_databasePath) + "*"))
            File.Delete(file);
    }
}
