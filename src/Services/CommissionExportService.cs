/*
 * Turns a set of order commissions into a renderer-neutral statement source (title, header lines,
 * column headers, string rows, label/value totals and an optional watermark), then serialises that
 * source as CSV bytes or hands it to the PDF renderer. The two public builders pick the
 * commissions (a filtered search, or the commissions of one payout) and both pass them through
 * BuildSourceAsync, which resolves names, dates, money and status text. The builders then add
 * their own title and header lines. The export methods only read a finished source and run no
 * queries, so a source must be built before it is exported.
 */
using System.Text;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Plugin.Misc.SalesCommissions.Domain;
using Nop.Plugin.Misc.SalesCommissions.Licensing;
using Nop.Plugin.Misc.SalesCommissions.Services.Pdf;
using Nop.Services.Catalog;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Stores;

namespace Nop.Plugin.Misc.SalesCommissions.Services;

/// <summary>
/// Builds the commission report/statement document in the operator's UI language
/// and exports it as CSV or a QuestPDF-built PDF. Money is rendered with the
/// store's primary currency through the storefront price formatter.
/// </summary>
public class CommissionExportService : ICommissionExportService
{
    #region Fields

    private readonly CurrencySettings _currencySettings;
    private readonly ICurrencyService _currencyService;
    private readonly ICustomerService _customerService;
    private readonly IDateTimeHelper _dateTimeHelper;
    private readonly ILanguageService _languageService;
    private readonly ILocalizationService _localizationService;
    private readonly IOrderCommissionService _orderCommissionService;
    private readonly IPriceFormatter _priceFormatter;
    private readonly ISalesCommissionsLicenseService _licenseService;
    private readonly ISalespersonService _salespersonService;
    private readonly IStoreService _storeService;

    #endregion

    #region Ctor

    public CommissionExportService(CurrencySettings currencySettings,
        ICurrencyService currencyService,
        ICustomerService customerService,
        IDateTimeHelper dateTimeHelper,
        ILanguageService languageService,
        ILocalizationService localizationService,
        IOrderCommissionService orderCommissionService,
        IPriceFormatter priceFormatter,
        ISalesCommissionsLicenseService licenseService,
        ISalespersonService salespersonService,
        IStoreService storeService)
    {
        _currencySettings = currencySettings;
        _currencyService = currencyService;
        _customerService = customerService;
        _dateTimeHelper = dateTimeHelper;
        _languageService = languageService;
        _localizationService = localizationService;
        _orderCommissionService = orderCommissionService;
        _priceFormatter = priceFormatter;
        _licenseService = licenseService;
        _salespersonService = salespersonService;
        _storeService = storeService;
    }

    #endregion

    #region Utilities

    /// <summary>
    /// Prefixes the suffix with the plugin's resource namespace, so "Export.NoRows" is looked up as
    /// "Plugins.Misc.SalesCommissions.Export.NoRows" in the given language.
    /// </summary>
    private async Task<string> GetPluginResourceAsync(string keySuffix, int languageId)
    {
        return await _localizationService.GetResourceAsync(
            "Plugins.Misc.SalesCommissions." + keySuffix, languageId, true, string.Empty, false);
    }

    /// <summary>
    /// Builds the table shared by both statements. Column headers, row cells and totals are
    /// resolved in one language, and every amount is formatted with one currency resolved once up
    /// front. Passing null totals leaves the totals list empty for the caller to fill. The
    /// watermark depends only on the license check for the store.
    /// </summary>
    private async Task<CommissionStatementSource> BuildSourceAsync(
        IList<OrderCommission> commissions, CommissionTotals totals, int languageId, int storeId)
    {
        Currency currency = await ResolveCurrencyAsync();
        CommissionStatementSource source = new()
        {
            EmptyText = await GetPluginResourceAsync("Export.NoRows", languageId)
        };

        // The nine headers are positional and must stay in the same order as the nine cells of
        // each row array built below; adding or moving a column means changing both places.
        source.ColumnHeaders.Add(await GetPluginResourceAsync("Export.Column.Order", languageId));
        source.ColumnHeaders.Add(await GetPluginResourceAsync("Export.Column.Date", languageId));
        source.ColumnHeaders.Add(await GetPluginResourceAsync("Export.Column.Salesperson", languageId));
        source.ColumnHeaders.Add(await GetPluginResourceAsync("Export.Column.Base", languageId));
        source.ColumnHeaders.Add(await GetPluginResourceAsync("Export.Column.Percent", languageId));
        source.ColumnHeaders.Add(await GetPluginResourceAsync("Export.Column.Amount", languageId));
        source.ColumnHeaders.Add(await GetPluginResourceAsync("Export.Column.Reversed", languageId));
        source.ColumnHeaders.Add(await GetPluginResourceAsync("Export.Column.Net", languageId));
        source.ColumnHeaders.Add(await GetPluginResourceAsync("Export.Column.Status", languageId));

        // One salesperson lookup per distinct id.
        Dictionary<int, string> nameCache = new();

        // Rows follow the order the search returned. An empty list adds no rows, and the renderer
        // then has EmptyText to show instead.
        foreach (OrderCommission commission in commissions)
        {
            // The fallback "#id" for a missing salesperson is cached as well, so three commissions
            // for salesperson 7 cause one lookup whether or not that salesperson exists.
            if (!nameCache.TryGetValue(commission.SalespersonId, out var salespersonName))
            {
                var salesperson = await _salespersonService.GetSalespersonByIdAsync(commission.SalespersonId);
                salespersonName = salesperson == null ? $"#{commission.SalespersonId}" : await ResolveSalespersonNameAsync(salesperson);
                nameCache[commission.SalespersonId] = salespersonName;
            }

            // A missing accrual date gives an empty cell. The percent uses "0.##" with the current
            // culture, so 12.5 shows as "12.5%", 10 as "10%" and 7.1234 as "7.12%".
            source.Rows.Add(new[]
            {
                commission.OrderId.ToString(),
                commission.AccruedOnUtc.HasValue ? await FormatDateAsync(commission.AccruedOnUtc.Value) : string.Empty,
                salespersonName,
                await FormatMoneyAsync(commission.CommissionableBase, currency, languageId),
                $"{commission.CommissionPercentEffective:0.##}%",
                await FormatMoneyAsync(commission.Amount, currency, languageId),
                await FormatMoneyAsync(commission.ReversedAmount, currency, languageId),
                await FormatMoneyAsync(commission.NetAmount, currency, languageId),
                await _localizationService.GetLocalizedEnumAsync(commission.Status, languageId),
            });
        }

        // Only the search-based statement passes totals; the five pairs are added in a fixed order
        // and taken as given, not summed from the rows.
        if (totals != null)
        {
            source.Totals.Add((await GetPluginResourceAsync("Export.Totals.Accrued", languageId), await FormatMoneyAsync(totals.Accrued, currency, languageId)));
            source.Totals.Add((await GetPluginResourceAsync("Export.Totals.Reversed", languageId), await FormatMoneyAsync(totals.Reversed, currency, languageId)));
            source.Totals.Add((await GetPluginResourceAsync("Export.Totals.Net", languageId), await FormatMoneyAsync(totals.Net, currency, languageId)));
            source.Totals.Add((await GetPluginResourceAsync("Export.Totals.PaidOut", languageId), await FormatMoneyAsync(totals.PaidOut, currency, languageId)));
            source.Totals.Add((await GetPluginResourceAsync("Export.Totals.Payable", languageId), await FormatMoneyAsync(totals.Payable, currency, languageId)));
        }

        if (await _licenseService.IsTrialWatermarkRequiredAsync(storeId))
            source.WatermarkText = await GetPluginResourceAsync("License.DemoWatermark", languageId);

        return source;
    }

    /// <summary>
    /// Name fallback order: a non-blank DisplayName, then the linked customer's full name, then
    /// that customer's email. If the customer is not found, the result is "#" plus the salesperson
    /// id, matching the form used for a missing salesperson.
    /// </summary>
    private async Task<string> ResolveSalespersonNameAsync(Salesperson salesperson)
    {
        if (!string.IsNullOrWhiteSpace(salesperson.DisplayName))
            return salesperson.DisplayName;

        var customer = await _customerService.GetCustomerByIdAsync(salesperson.CustomerId);
        if (customer == null)
            return $"#{salesperson.Id}";

        var fullName = await _customerService.GetCustomerFullNameAsync(customer);
        return string.IsNullOrWhiteSpace(fullName) ? customer.Email : fullName;
    }

    /// <summary>
    /// Language id 0 is returned when the resolver finds no language, and that 0 is passed on to
    /// every resource and price lookup.
    /// </summary>
    private async Task<int> ResolveOperatorLanguageIdAsync(int storeId)
    {
        var language = await OperatorLanguageResolver.ResolveAsync(_languageService, _storeService, storeId);
        return language?.Id ?? 0;
    }

    /// <summary>
    /// Falls back to the first currency returned when the configured primary currency id finds
    /// nothing. The result can still be null if there are no currencies, which FormatMoneyAsync
    /// handles.
    /// </summary>
    private async Task<Currency> ResolveCurrencyAsync()
    {
        var currency = await _currencyService.GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId);
        return currency ?? (await _currencyService.GetAllCurrenciesAsync()).FirstOrDefault();
    }

    /// <summary>
    /// Amounts are formatted as stored, with no currency conversion. Without a currency the text is
    /// a bare number in the current culture, such as 1234.5 becoming "1234.50" with no symbol.
    /// </summary>
    private async Task<string> FormatMoneyAsync(decimal amount, Currency currency, int languageId)
    {
        if (currency == null)
            return amount.ToString("0.00");

        return await _priceFormatter.FormatPriceAsync(amount, true, currency, languageId, true, false);
    }

    /// <summary>
    /// Converts to the current user's time zone through the date helper, then uses a fixed pattern
    /// regardless of language, so every date in both statements reads like "yyyy-MM-dd HH:mm".
    /// </summary>
    private async Task<string> FormatDateAsync(DateTime utc)
    {
        var local = await _dateTimeHelper.ConvertToUserTimeAsync(utc, DateTimeKind.Utc);
        return local.ToString("yyyy-MM-dd HH:mm");
    }

    /// <summary>
    /// CSV field quoting: null becomes "" and inner quotes are doubled, so She said "hi" becomes
    /// "She said ""hi""". Commas and line breaks then stay inside the field.
    /// </summary>
    private static string Quote(string value)
    {
        value ??= string.Empty;
        return "\"" + value.Replace("\"", "\"\"") + "\"";
    }

    #endregion

    #region Methods

    /// <summary>
    /// Page 0 with int.MaxValue as the page size returns every matching commission in one list.
    /// Totals come from a separate query with the same filters, so they do not depend on the rows.
    /// Header lines are added in this order: salesperson, period, generation time.
    /// </summary>
    public virtual async Task<CommissionStatementSource> BuildStatementAsync(int salespersonId, int storeId,
        CommissionStatus? status, DateTime? createdFromUtc, DateTime? createdToUtc)
    {
        var commissions = await _orderCommissionService.SearchAsync(salespersonId, storeId, status,
            createdFromUtc, createdToUtc, null, 0, int.MaxValue);
        var totals = await _orderCommissionService.GetTotalsAsync(salespersonId, storeId, status,
            createdFromUtc, createdToUtc);
        var languageId = await ResolveOperatorLanguageIdAsync(storeId);

        CommissionStatementSource source = await BuildSourceAsync(commissions, totals, languageId, storeId);
        source.Title = await GetPluginResourceAsync("Export.Report.Title", languageId);

        // The salesperson line is added only for a positive id that resolves to a salesperson.
        if (salespersonId > 0)
        {
            var salesperson = await _salespersonService.GetSalespersonByIdAsync(salespersonId);
            if (salesperson != null)
            {
                source.HeaderLines.Add($"{await GetPluginResourceAsync("Export.Salesperson", languageId)}: {await ResolveSalespersonNameAsync(salesperson)}");
            }
        }

        // Either bound may be open; an open bound prints as "...", so a filter with only an end
        // date shows "... - <end>".
        if (createdFromUtc.HasValue || createdToUtc.HasValue)
        {
            var from = createdFromUtc.HasValue ? await FormatDateAsync(createdFromUtc.Value) : "...";
            var to = createdToUtc.HasValue ? await FormatDateAsync(createdToUtc.Value) : "...";
            source.HeaderLines.Add($"{await GetPluginResourceAsync("Export.Period", languageId)}: {from} - {to}");
        }

        source.HeaderLines.Add($"{await GetPluginResourceAsync("Export.GeneratedOn", languageId)}: {await FormatDateAsync(DateTime.UtcNow)}");

        return source;
    }

    /// <summary>
    /// Selects commissions by payout id only, with no salesperson, store, status or date filter.
    /// Currency is resolved again here because BuildSourceAsync keeps its own currency internal.
    /// </summary>
    public virtual async Task<CommissionStatementSource> BuildPayoutStatementAsync(CommissionPayout payout)
    {
        ArgumentNullException.ThrowIfNull(payout);

        // A payout settles a known set of commissions, so show all of them regardless of status.
        var commissions = await _orderCommissionService.SearchAsync(0, 0, null, null, null, payout.Id, 0, int.MaxValue);
        var languageId = await ResolveOperatorLanguageIdAsync(payout.StoreId);
        Currency currency = await ResolveCurrencyAsync();

        CommissionStatementSource source = await BuildSourceAsync(commissions, null, languageId, payout.StoreId);
        // The title resource is a format string whose {0} receives the payout id.
        source.Title = string.Format(await GetPluginResourceAsync("Export.Payout.Title", languageId), payout.Id);

        var salesperson = await _salespersonService.GetSalespersonByIdAsync(payout.SalespersonId);
        if (salesperson != null)
        {
            source.HeaderLines.Add($"{await GetPluginResourceAsync("Export.Salesperson", languageId)}: {await ResolveSalespersonNameAsync(salesperson)}");
        }

        // Unlike the search statement, the period line is always present and uses the payout's own
        // start and end.
        source.HeaderLines.Add($"{await GetPluginResourceAsync("Export.Period", languageId)}: " +
            $"{await FormatDateAsync(payout.PeriodStartUtc)} - {await FormatDateAsync(payout.PeriodEndUtc)}");

        if (!string.IsNullOrEmpty(payout.Reference))
        {
            source.HeaderLines.Add($"{await GetPluginResourceAsync("Export.Reference", languageId)}: {payout.Reference}");
        }

        // The single total is the payout's stored TotalAmount, not a sum of the listed rows.
        source.Totals.Add((await GetPluginResourceAsync("Export.Total", languageId),
            await FormatMoneyAsync(payout.TotalAmount, currency, languageId)));

        return source;
    }

    /// <summary>
    /// Layout: an optional watermark line, the title, the header lines, a blank line, the column
    /// header line, one line per row, a blank line, then one "label","value" line per total. Every
    /// field is quoted, and AppendLine uses the host platform's newline.
    /// </summary>
    public virtual byte[] ExportCsv(CommissionStatementSource source)
    {
        ArgumentNullException.ThrowIfNull(source);

        var sb = new StringBuilder();

        if (!string.IsNullOrEmpty(source.WatermarkText))
            sb.AppendLine(Quote(source.WatermarkText));

        sb.AppendLine(Quote(source.Title));
        foreach (var line in source.HeaderLines)
            sb.AppendLine(Quote(line));

        sb.AppendLine();
        sb.AppendLine(string.Join(",", source.ColumnHeaders.Select(Quote)));
        foreach (var row in source.Rows)
            sb.AppendLine(string.Join(",", row.Select(Quote)));

        sb.AppendLine();
        foreach (var (label, value) in source.Totals)
            sb.AppendLine($"{Quote(label)},{Quote(value)}");

        // A UTF-8 byte order mark is placed before the encoded text.
        return Encoding.UTF8.GetPreamble().Concat(Encoding.UTF8.GetBytes(sb.ToString())).ToArray();
    }

    /// <summary>
    /// Layout is left entirely to the PDF renderer; this method only checks for null.
    /// </summary>
    public virtual byte[] ExportPdf(CommissionStatementSource source)
    {
        ArgumentNullException.ThrowIfNull(source);
        return CommissionStatementPdf.Render(source);
    }

    #endregion
}
