/*
 * Builds the view models behind the admin pages of a sales-commission plugin: salespeople, role
 * commissions, commission rules, the commission report with its totals, payouts, and the
 * commission panel on an order page. Each public Prepare method takes a search or form model (or
 * an entity or id), queries the plugin's services and the platform's customer, store, catalog and
 * affiliate services, and fills grid rows, display texts and select lists. Shared helpers turn raw
 * values into text: salesperson names through a fallback chain, money through the primary store
 * currency, and statuses into localized text, tooltip and badge class. Search models are prepared
 * first to fill filters and paging defaults, and list models then read those filters and turn the
 * 1-based grid page into a 0-based page index. The report and payout grids keep a per-call
 * dictionary so each salesperson name is resolved once per request.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core;
using Nop.Core.Domain.Affiliates;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Stores;
using Nop.Plugin.Misc.SalesCommissions.Areas.Admin.Models.OrderPanel;
using Nop.Plugin.Misc.SalesCommissions.Areas.Admin.Models.Payouts;
using Nop.Plugin.Misc.SalesCommissions.Areas.Admin.Models.Report;
using Nop.Plugin.Misc.SalesCommissions.Areas.Admin.Models.RoleCommissions;
using Nop.Plugin.Misc.SalesCommissions.Areas.Admin.Models.Rules;
using Nop.Plugin.Misc.SalesCommissions.Areas.Admin.Models.Salespeople;
using Nop.Plugin.Misc.SalesCommissions.Domain;
using Nop.Plugin.Misc.SalesCommissions.Services;
using Nop.Services;
using Nop.Services.Affiliates;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Web.Framework.Models.Extensions;

namespace Nop.Plugin.Misc.SalesCommissions.Areas.Admin.Factories;

/// <summary>
/// Represents the model factory for building Sales Commissions models for the admin area.
/// </summary>
public class SalesCommissionsModelFactory : ISalesCommissionsModelFactory
{
    #region Fields

    /// <summary>
    /// Read only for PrimaryStoreCurrencyId, which picks the currency that every money text in
    /// these models is formatted with.
    /// </summary>
    private readonly CurrencySettings _currencySettings;
    private readonly IAddressService _addressService;
    private readonly IAffiliateService _affiliateService;
    private readonly ICategoryService _categoryService;
    private readonly ICommissionPayoutService _payoutService;
    private readonly ICommissionRuleService _ruleService;
    private readonly ICurrencyService _currencyService;
    private readonly ICustomerService _customerService;
    private readonly IDateTimeHelper _dateTimeHelper;
    private readonly ILocalizationService _localizationService;
    /// <summary>
    /// Supplies the order commissions, the filtered totals and the current commission of an order;
    /// every amount shown in the report, payout details and order panel comes from its entities.
    /// </summary>
    private readonly IOrderCommissionService _orderCommissionService;
    private readonly IPriceFormatter _priceFormatter;
    private readonly IProductService _productService;
    private readonly IRoleCommissionService _roleCommissionService;
    private readonly ISalespersonService _salespersonService;
    private readonly IStoreService _storeService;

    #endregion

    #region Ctor

    /// <summary>
    /// Dependencies are stored as given; the constructor makes no calls, so building the factory
    /// performs no lookups.
    /// </summary>
    public SalesCommissionsModelFactory(CurrencySettings currencySettings,
        IAddressService addressService,
        IAffiliateService affiliateService,
        ICategoryService categoryService,
        ICommissionPayoutService payoutService,
        ICommissionRuleService ruleService,
        ICurrencyService currencyService,
        ICustomerService customerService,
        IDateTimeHelper dateTimeHelper,
        ILocalizationService localizationService,
        IOrderCommissionService orderCommissionService,
        IPriceFormatter priceFormatter,
        IProductService productService,
        IRoleCommissionService roleCommissionService,
        ISalespersonService salespersonService,
        IStoreService storeService)
    {
        _currencySettings = currencySettings;
        _addressService = addressService;
        _affiliateService = affiliateService;
        _categoryService = categoryService;
        _payoutService = payoutService;
        _ruleService = ruleService;
        _currencyService = currencyService;
        _customerService = customerService;
        _dateTimeHelper = dateTimeHelper;
        _localizationService = localizationService;
        _orderCommissionService = orderCommissionService;
        _priceFormatter = priceFormatter;
        _productService = productService;
        _roleCommissionService = roleCommissionService;
        _salespersonService = salespersonService;
        _storeService = storeService;
    }

    #endregion

    #region Utilities

    /// <summary>
    /// Gets a localized string of the plugin.
    /// </summary>
    /// <param name="keySuffix">Resource key suffix (appended to "Plugins.Misc.SalesCommissions.")</param>
    private async Task<string> GetPluginResourceAsync(string keySuffix)
    {
        // The key is built by plain concatenation, so the suffix "Common.All" is looked up as
        // "Plugins.Misc.SalesCommissions.Common.All"; every caller in this class passes a suffix,
        // not a full key.
        return await _localizationService.GetResourceAsync("Plugins.Misc.SalesCommissions." + keySuffix);
    }

    /// <summary>
    /// Formats a monetary amount using the store's primary currency.
    /// </summary>
    private async Task<string> FormatMoneyAsync(decimal amount)
    {
        // Uses the primary store currency and falls back to the first currency from
        // GetAllCurrenciesAsync when no currency has that id. The lookup runs on every call, so a
        // report row with four amounts performs it four times.
        var currency = await _currencyService.GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId)
            ?? (await _currencyService.GetAllCurrenciesAsync()).FirstOrDefault();

        // With no currency at all, the amount is shown with exactly two decimals and no symbol, in
        // the current culture's number format: 12.5 becomes "12.50".
        if (currency is null)
            return amount.ToString("0.00");

        // The amount is passed without any conversion, so it is shown as stored but with the
        // chosen currency's symbol and formatting. Language id 0 is passed, and the final false
        // leaves out the tax suffix.
        return await _priceFormatter.FormatPriceAsync(amount, true, currency, 0, true, false);
    }

    /// <summary>
    /// Resolves the display name of a salesperson row (its own displayName or the customer's name).
    /// </summary>
    private async Task<string> ResolveSalespersonNameAsync(Salesperson salesperson)
    {
        // A null row has no id to fall back on, so the result is an empty string rather than
        // "#id".
        if (salesperson is null)
            return string.Empty;

        // Fallback order: the salesperson's own DisplayName, then the customer's full name, then
        // the customer's email, and "#" plus the salesperson id when the customer record is gone.
        // A DisplayName made only of whitespace counts as empty.
        if (!string.IsNullOrWhiteSpace(salesperson.DisplayName))
            return salesperson.DisplayName;

        var customer = await _customerService.GetCustomerByIdAsync(salesperson.CustomerId);
        if (customer is null)
            return $"#{salesperson.Id}";

        var customerName = await _customerService.GetCustomerFullNameAsync(customer);

        // A blank full name returns Email as it is, even when that is empty or null.
        return string.IsNullOrWhiteSpace(customerName) ? customer.Email : customerName;
    }

    /// <summary>
    /// Gets the salesperson display name by id, or "#id" when it cannot be resolved.
    /// </summary>
    private async Task<string> ResolveSalespersonNameAsync(int salespersonId)
    {
        // Used for ids taken from rules, commissions, payouts and the order panel; an id with no
        // salesperson behind it shows as "#7" for id 7 instead of failing.
        var salesperson = await _salespersonService.GetSalespersonByIdAsync(salespersonId);

        return salesperson is null ? $"#{salespersonId}" : await ResolveSalespersonNameAsync(salesperson);
    }

    /// <summary>
    /// Prepares the list of all available salespeople (optionally prepended by the "All" item).
    /// </summary>
    private async Task<IList<SelectListItem>> PrepareSalespeopleSelectListAsync(bool withAllItem, string allTextKey = "Common.All")
    {
        // Loads every salesperson as one page of size int.MaxValue with no name or store filter.
        // The third argument is false here but true in PrepareOrderPanelModelAsync, so the two
        // lists may differ.
        var salespeople = await _salespersonService.GetAllSalespeopleAsync(null, 0, false, 0, int.MaxValue);

        var items = new List<SelectListItem>();

        // The "All" item carries value "0". allTextKey is resolved under the plugin prefix, so the
        // default "Common.All" is the plugin's own resource and not a platform key.
        if (withAllItem)
            items.Add(new SelectListItem { Text = await GetPluginResourceAsync(allTextKey), Value = "0" });

        foreach (var salesperson in salespeople)
            items.Add(new SelectListItem { Text = await ResolveSalespersonNameAsync(salesperson), Value = salesperson.Id.ToString() });

        return items;
    }

    /// <summary>
    /// Gets a plain textual status.
    /// </summary>
    private async Task<string> CommissionStatusPlainTextAsync(CommissionStatus status)
    {
        // The key comes from the enum member name, so Accrued looks up "Status.Plain.Accrued";
        // renaming a CommissionStatus member changes the key, and the resource must be renamed
        // with it.
        return await GetPluginResourceAsync($"Status.Plain.{status}");
    }

    /// <summary>
    /// Gets an explanatory tooltip for the commission status.
    /// </summary>
    private async Task<string> CommissionStatusTooltipAsync(CommissionStatus status)
    {
        // Same naming pattern as the plain text: PartiallyReversed reads
        // "Status.Tooltip.PartiallyReversed".
        return await GetPluginResourceAsync($"Status.Tooltip.{status}");
    }

    /// <summary>
    /// Gets the badge CSS class for a commission status.
    /// </summary>
    private static string CommissionStatusBadgeClass(CommissionStatus status)
    {
        // A value outside the five named members gets the same neutral class as Pending.
        return status switch
        {
            CommissionStatus.Pending => "badge-secondary",
            CommissionStatus.Accrued => "badge-success",
            CommissionStatus.PartiallyReversed => "badge-warning",
            CommissionStatus.Reversed => "badge-danger",
            CommissionStatus.PaidOut => "badge-info",
            _ => "badge-secondary"
        };
    }

    /// <summary>
    /// Gets the badge CSS class for a payout status.
    /// </summary>
    private static string PayoutStatusBadgeClass(PayoutStatus status)
    {
        // Any value other than Draft, Paid or Void gets the same class as Void.
        return status switch
        {
            PayoutStatus.Draft => "badge-warning",
            PayoutStatus.Paid => "badge-success",
            PayoutStatus.Void => "badge-secondary",
            _ => "badge-secondary"
        };
    }

    #endregion

    #region Salespersons

    /// <summary>
    /// Prepares the salesperson search model.
    /// </summary>
    public virtual async Task<SalespersonSearchModel> PrepareSalespersonSearchModelAsync(SalespersonSearchModel searchModel)
    {
        ArgumentNullException.ThrowIfNull(searchModel);

        // Fetches a page of one row only to read TotalCount, so HasAny tells the view whether any
        // salesperson exists at all, regardless of the search name.
        var salespeople = await _salespersonService.GetAllSalespeopleAsync(null, 0, false, 0, 1);
        searchModel.HasAny = salespeople.TotalCount > 0;

        // Fills the grid paging defaults (page size and the choice of sizes) on the search model
        // before it goes to the view.
        searchModel.SetGridPageSize();

        return searchModel;
    }

    /// <summary>
    /// Prepares the salesperson list model.
    /// </summary>
    public virtual async Task<SalespersonListModel> PrepareSalespersonListModelAsync(SalespersonSearchModel searchModel)
    {
        ArgumentNullException.ThrowIfNull(searchModel);

        // Grid pages start at 1 and the service takes a 0-based index, so Page 1 is index 0. Only
        // the name filter is taken from the search model; the other arguments are fixed at 0 and
        // false.
        var salespeople = await _salespersonService.GetAllSalespeopleAsync(
            searchModel.SearchName,
            0,
            false,
            searchModel.Page - 1,
            searchModel.PageSize);

        // PrepareToGridAsync takes the paging totals from the paged list and calls the delegate to
        // build the rows.
        return await new SalespersonListModel().PrepareToGridAsync(searchModel, salespeople, () =>
        {
            // Rows are built one after another, and each one runs its own customer, role, store
            // and resource lookups; this grid keeps no name cache.
            return salespeople.SelectAwait(async salesperson => await PrepareSalespersonRowAsync(salesperson));
        });
    }

    /// <summary>
    /// Prepares the model of a single salesperson row.
    /// </summary>
    private async Task<SalespersonModel> PrepareSalespersonRowAsync(Salesperson salesperson)
    {
        // May be null when the customer record is gone; every later use below checks for null.
        var customer = await _customerService.GetCustomerByIdAsync(salesperson.CustomerId);

        string effectiveRateText;

        // Own-rate precedence: a stored DefaultCommissionPercent wins, even when it is 0, because
        // HasValue is tested and not the amount. The "0.##" format drops trailing zeros, so 7.50
        // is shown as "7.5".
        if (salesperson.DefaultCommissionPercent.HasValue)
        {
            effectiveRateText = string.Format(
                await GetPluginResourceAsync("Salespeople.Rate.Own"),
                salesperson.DefaultCommissionPercent.Value.ToString("0.##"));
        }
        else
        {
            // Without a customer, no role rate can be looked up and the "none" text is used. Which
            // role commission counts as best is left to GetBestForCustomerAsync, with the
            // salesperson's StoreId.
            var roleCommission = customer is null ? null : await _roleCommissionService.GetBestForCustomerAsync(customer, salesperson.StoreId);
            if (roleCommission is not null)
            {
                var role = await _customerService.GetCustomerRoleByIdAsync(roleCommission.CustomerRoleId);
                // The resource format gets the percent as {0} and the role name as {1}; a role
                // that no longer exists is shown as "#" plus its id.
                effectiveRateText = string.Format(
                    await GetPluginResourceAsync("Salespeople.Rate.Role"),
                    roleCommission.Percent.ToString("0.##"),
                    role?.Name ?? $"#{roleCommission.CustomerRoleId}");
            }
            else
            {
                effectiveRateText = await GetPluginResourceAsync("Salespeople.Rate.None");
            }
        }

        // DisplayName here is the resolved name with all fallbacks, while the form model gets the
        // raw stored value. StoreId 0 is shown with the "all stores" text, a missing store as
        // "#id", and CreatedOn is converted from UTC to the admin user's time.
        return new SalespersonModel
        {
            Id = salesperson.Id,
            CustomerId = salesperson.CustomerId,
            CustomerName = customer is null ? string.Empty : await _customerService.GetCustomerFullNameAsync(customer),
            CustomerEmail = customer?.Email ?? string.Empty,
            DisplayName = await ResolveSalespersonNameAsync(salesperson),
            StoreId = salesperson.StoreId,
            StoreName = salesperson.StoreId == 0
                ? await GetPluginResourceAsync("Common.AllStores")
                : (await _storeService.GetStoreByIdAsync(salesperson.StoreId))?.Name ?? $"#{salesperson.StoreId}",
            DefaultCommissionPercent = salesperson.DefaultCommissionPercent,
            EffectiveRateText = effectiveRateText,
            AffiliateId = salesperson.AffiliateId,
            IsDefaultForStore = salesperson.IsDefaultForStore,
            Active = salesperson.Active,
            CreatedOn = await _dateTimeHelper.ConvertToUserTimeAsync(salesperson.CreatedOnUtc, DateTimeKind.Utc)
        };
    }

    /// <summary>
    /// Prepares the salesperson form model (new or existing).
    /// </summary>
    public virtual async Task<SalespersonModel> PrepareSalespersonModelAsync(SalespersonModel model, Salesperson salesperson)
    {
        ArgumentNullException.ThrowIfNull(model);

        // An existing entity overwrites the posted values; DisplayName is copied raw, so an empty
        // one stays empty in the form.
        if (salesperson is not null)
        {
            model.Id = salesperson.Id;
            model.CustomerId = salesperson.CustomerId;
            model.DisplayName = salesperson.DisplayName;
            model.StoreId = salesperson.StoreId;
            model.DefaultCommissionPercent = salesperson.DefaultCommissionPercent;
            model.AffiliateId = salesperson.AffiliateId;
            model.IsDefaultForStore = salesperson.IsDefaultForStore;
            model.Active = salesperson.Active;
            model.CreatedOn = await _dateTimeHelper.ConvertToUserTimeAsync(salesperson.CreatedOnUtc, DateTimeKind.Utc);

            // For an existing salesperson, name and email fill separate fields. A preselected
            // customer on a new salesperson instead gets the combined label in CustomerName.
            var customer = await _customerService.GetCustomerByIdAsync(salesperson.CustomerId);
            model.CustomerName = customer is null ? string.Empty : await _customerService.GetCustomerFullNameAsync(customer);
            model.CustomerEmail = customer?.Email ?? string.Empty;
        }
        else if (model.CustomerId > 0)
        {
            //customer preselected: fill its display data
            var preselectedCustomer = await _customerService.GetCustomerByIdAsync(model.CustomerId);
            // A preselected id that matches no customer leaves CustomerName as it was posted.
            if (preselectedCustomer is not null)
                model.CustomerName = await BuildCustomerLabelAsync(preselectedCustomer);
        }

        // The store list is rebuilt on every call, so it is present again when a failed post
        // redisplays the form. Its first item, value "0", matches StoreId 0, which the grid shows
        // as all stores.
        model.AvailableStores = new List<SelectListItem> { new() { Text = await GetPluginResourceAsync("Common.AllStores"), Value = "0" } };
        foreach (var store in await _storeService.GetAllStoresAsync())
            model.AvailableStores.Add(new SelectListItem { Text = store.Name, Value = store.Id.ToString() });

        // Passing the current AffiliateId keeps an already linked affiliate in the list even when
        // GetAllAffiliatesAsync does not return it.
        model.AvailableAffiliates = await PrepareAffiliateSelectListAsync(model.AffiliateId);

        return model;
    }

    /// <summary>
    /// Searches active registered customers by email, first name or last name, for the customer picker.
    /// The results of the three queries are merged and deduplicated.
    /// </summary>
    /// <param name="term">Search text</param>
    /// <returns>Autocomplete items</returns>
    public virtual async Task<IList<CustomerSearchItemModel>> SearchRegisteredCustomersAsync(string term)
    {
        var items = new List<CustomerSearchItemModel>();

        // The term is trimmed first, so " a " counts as a single character.
        term = term?.Trim();

        // Terms shorter than two characters return an empty list without running any query; for
        // example, "a" yields nothing.
        if (string.IsNullOrEmpty(term) || term.Length < 2)
            return items;

        //only registered (non-guest) customers can be linked to a salesperson
        var registeredRole = await _customerService.GetCustomerRoleBySystemNameAsync(NopCustomerDefaults.RegisteredRoleName);

        // When the Registered role cannot be found, roleIds is null and no role filter is passed
        // to the queries.
        int[] roleIds = registeredRole is null ? null : new[] { registeredRole.Id };

        // Each field is queried on its own, so a match on any one of email, first name or last
        // name qualifies. Each query is capped at 20 active customers, giving at most 60
        // candidates.
        var byEmail = await _customerService.GetAllCustomersAsync(customerRoleIds: roleIds, email: term, isActive: true, pageIndex: 0, pageSize: 20);
        var byName = await _customerService.GetAllCustomersAsync(customerRoleIds: roleIds, firstName: term, isActive: true, pageIndex: 0, pageSize: 20);
        var byLastName = await _customerService.GetAllCustomersAsync(customerRoleIds: roleIds, lastName: term, isActive: true, pageIndex: 0, pageSize: 20);

        // The concatenation order puts email matches first, then first-name matches, then
        // last-name matches.
        var customers = byEmail.Concat(byName).Concat(byLastName);
        var seen = new HashSet<int>();

        foreach (var customer in customers)
        {
            // HashSet.Add returns false for an id already seen, so a customer found by both email
            // and name is listed once, at its first position.
            if (!seen.Add(customer.Id))
                continue;

            items.Add(new CustomerSearchItemModel
            {
                Id = customer.Id,
                Label = await BuildCustomerLabelAsync(customer),
                Email = customer.Email
            });

            // Stops at 20 items even when later queries still hold further distinct customers.
            if (items.Count >= 20)
                break;
        }

        return items;
    }

    /// <summary>
    /// Builds a customer display label ("Name (email)").
    /// </summary>
    private async Task<string> BuildCustomerLabelAsync(Customer customer)
    {
        // Produces "Full Name (email)"; a customer without a name is shown by email alone.
        var name = await _customerService.GetCustomerFullNameAsync(customer);

        return string.IsNullOrWhiteSpace(name) ? customer.Email : $"{name} ({customer.Email})";
    }

    /// <summary>
    /// Prepares the affiliate select list (all affiliates plus the option to link none).
    /// </summary>
    private async Task<IList<SelectListItem>> PrepareAffiliateSelectListAsync(int selectedAffiliateId)
    {
        // The first item, value "0", stands for no linked affiliate.
        var items = new List<SelectListItem> { new() { Text = await GetPluginResourceAsync("Salespeople.Fields.Affiliate.None"), Value = "0" } };

        var affiliates = await _affiliateService.GetAllAffiliatesAsync(pageSize: int.MaxValue);
        foreach (var affiliate in affiliates)
            items.Add(new SelectListItem { Text = await BuildAffiliateLabelAsync(affiliate), Value = affiliate.Id.ToString() });

        //keep the currently linked (possibly disabled) affiliate selectable
        if (selectedAffiliateId > 0 && items.All(item => item.Value != selectedAffiliateId.ToString()))
        {
            // Runs only when the linked id is missing from the list. A deleted affiliate is shown
            // as "#id"; an existing one gets its label plus the plugin's "inactive" text, and is
            // added at the end of the list.
            var affiliate = await _affiliateService.GetAffiliateByIdAsync(selectedAffiliateId);
            var orphanName = affiliate is null
                ? $"#{selectedAffiliateId}"
                : await BuildAffiliateLabelAsync(affiliate) + " " + await GetPluginResourceAsync("Salespeople.Fields.Affiliate.Inactive");

            items.Add(new SelectListItem { Text = orphanName, Value = selectedAffiliateId.ToString() });
        }

        return items;
    }

    /// <summary>
    /// Builds an affiliate display label from its address (name / email).
    /// </summary>
    private async Task<string> BuildAffiliateLabelAsync(Affiliate affiliate)
    {
        // Labels look like "First Last — email (#5)", or "First Last (#5)" without an email; with
        // no name on the address, only "#5" is shown, even if an email exists.
        var address = await _addressService.GetAddressByIdAsync(affiliate.AddressId);
        var fullName = address is null ? string.Empty : $"{address.FirstName} {address.LastName}".Trim();

        if (string.IsNullOrWhiteSpace(fullName))
            return $"#{affiliate.Id}";

        return string.IsNullOrWhiteSpace(address.Email) ? $"{fullName} (#{affiliate.Id})" : $"{fullName} — {address.Email} (#{affiliate.Id})";
    }

    #endregion

    #region Role commissions

    /// <summary>
    /// Prepares the role commissions list model.
    /// </summary>
    public virtual async Task<RoleCommissionListModel> PrepareRoleCommissionListModelAsync(RoleCommissionSearchModel searchModel)
    {
        ArgumentNullException.ThrowIfNull(searchModel);

        // Role commissions are paged with no filters; the page index is again Page minus 1.
        var roleCommissions = await _roleCommissionService.GetAllRoleCommissionsAsync(
            pageIndex: searchModel.Page - 1,
            pageSize: searchModel.PageSize);

        // All roles are loaded once, before the rows, so each row's name is a dictionary lookup; a
        // role id that is not present is shown as "#id". The same true argument is passed in the
        // form model, so grid and form see the same set of roles.
        var roles = (await _customerService.GetAllCustomerRolesAsync(true)).ToDictionary(r => r.Id, r => r.Name);

        return await new RoleCommissionListModel().PrepareToGridAsync(searchModel, roleCommissions, () =>
        {
            return roleCommissions.SelectAwait(async roleCommission =>
            {
                // The row needs no awaited lookups; Task.FromResult only fits the value to the
                // async selector.
                return await Task.FromResult(new RoleCommissionModel
                {
                    Id = roleCommission.Id,
                    CustomerRoleId = roleCommission.CustomerRoleId,
                    CustomerRoleName = roles.TryGetValue(roleCommission.CustomerRoleId, out var name) ? name : $"#{roleCommission.CustomerRoleId}",
                    Percent = roleCommission.Percent,
                    Priority = roleCommission.Priority,
                    Active = roleCommission.Active
                });
            });
        });
    }

    /// <summary>
    /// Prepares the role commission form model.
    /// </summary>
    public virtual async Task<RoleCommissionModel> PrepareRoleCommissionModelAsync(RoleCommissionModel model, RoleCommission roleCommission)
    {
        ArgumentNullException.ThrowIfNull(model);

        // Without an entity (a new rule), the posted values are kept and only the role list is
        // filled.
        if (roleCommission is not null)
        {
            model.Id = roleCommission.Id;
            model.CustomerRoleId = roleCommission.CustomerRoleId;
            model.Percent = roleCommission.Percent;
            model.Priority = roleCommission.Priority;
            model.Active = roleCommission.Active;
        }

        // The role list is rebuilt on every call, so it is present again when a failed post
        // redisplays the form.
        model.AvailableRoles = (await _customerService.GetAllCustomerRolesAsync(true))
            .Select(role => new SelectListItem { Text = role.Name, Value = role.Id.ToString() })
            .ToList();

        return model;
    }

    #endregion

    #region Commission rules

    /// <summary>
    /// Prepares the commission rule search model.
    /// </summary>
    public virtual async Task<CommissionRuleSearchModel> PrepareRuleSearchModelAsync(CommissionRuleSearchModel searchModel)
    {
        ArgumentNullException.ThrowIfNull(searchModel);

        // The salesperson filter starts with "All", value "0".
        searchModel.AvailableSalespeople = await PrepareSalespeopleSelectListAsync(true);
        // ToSelectListAsync lists every value of the enum; Product only selects the enum type, and
        // false keeps it from being marked as selected.
        searchModel.AvailableScopes = (await CommissionRuleScope.Product.ToSelectListAsync(false)).ToList();
        // The "All" scope is inserted at index 0 with value "0", which PrepareRuleListModelAsync
        // turns into no scope filter.
        searchModel.AvailableScopes.Insert(0, new SelectListItem { Text = await GetPluginResourceAsync("Common.All"), Value = "0" });

        // A single-row page is read only for TotalCount, so HasAny ignores the current filters.
        var rules = await _ruleService.GetAllRulesAsync(pageIndex: 0, pageSize: 1);
        searchModel.HasAny = rules.TotalCount > 0;

        searchModel.SetGridPageSize();

        return searchModel;
    }

    /// <summary>
    /// Prepares the commission rule list model.
    /// </summary>
    public virtual async Task<CommissionRuleListModel> PrepareRuleListModelAsync(CommissionRuleSearchModel searchModel)
    {
        ArgumentNullException.ThrowIfNull(searchModel);

        // The "All" item (0) becomes a null scope; any positive id is cast straight to the enum.
        CommissionRuleScope? scope = searchModel.SearchScopeId > 0 ? (CommissionRuleScope)searchModel.SearchScopeId : null;

        // SearchSalespersonId is passed through unchanged, 0 included; how 0 filters is up to
        // GetAllRulesAsync.
        var rules = await _ruleService.GetAllRulesAsync(
            salespersonId: searchModel.SearchSalespersonId,
            scope: scope,
            pageIndex: searchModel.Page - 1,
            pageSize: searchModel.PageSize);

        return await new CommissionRuleListModel().PrepareToGridAsync(searchModel, rules, () =>
        {
            return rules.SelectAwait(async rule =>
            {
                return new CommissionRuleModel
                {
                    Id = rule.Id,
                    SalespersonId = rule.SalespersonId,
                    SalespersonName = rule.SalespersonId == 0 ? await GetPluginResourceAsync("Rules.AllSalespeople") : await ResolveSalespersonNameAsync(rule.SalespersonId),
                    ScopeId = rule.ScopeId,
                    ScopeText = await _localizationService.GetLocalizedEnumAsync(rule.Scope),
                    EntityId = rule.EntityId,
                    EntityName = await ResolveRuleEntityNameAsync(rule),
                    Percent = rule.Percent,
                    Priority = rule.Priority,
                    Active = rule.Active
                };
            });
        });
    }

    /// <summary>
    /// Resolves the display name for the entity of a rule.
    /// </summary>
    private async Task<string> ResolveRuleEntityNameAsync(CommissionRule rule)
    {
        // Only the Product scope reads products; every other scope treats EntityId as a category
        // id. A Product rule with EntityId 42 whose product is gone shows "#42".
        if (rule.Scope == CommissionRuleScope.Product)
        {
            var product = await _productService.GetProductByIdAsync(rule.EntityId);
            return product?.Name ?? $"#{rule.EntityId}";
        }

        var category = await _categoryService.GetCategoryByIdAsync(rule.EntityId);
        return category?.Name ?? $"#{rule.EntityId}";
    }

    /// <summary>
    /// Prepares the commission rule form model.
    /// </summary>
    public virtual async Task<CommissionRuleModel> PrepareRuleModelAsync(CommissionRuleModel model, CommissionRule rule)
    {
        ArgumentNullException.ThrowIfNull(model);

        // Without an entity (a new rule), the posted values are kept and only the lists are
        // filled.
        if (rule is not null)
        {
            model.Id = rule.Id;
            model.SalespersonId = rule.SalespersonId;
            model.ScopeId = rule.ScopeId;
            model.EntityId = rule.EntityId;
            model.EntityName = await ResolveRuleEntityNameAsync(rule);
            model.Percent = rule.Percent;
            model.Priority = rule.Priority;
            model.Active = rule.Active;

            //prepare the editable input depending on the scope
            if (rule.Scope == CommissionRuleScope.Product)
            {
                // A product rule is edited as text: the product's SKU when it has one, otherwise
                // the numeric id, also when the product no longer exists. A category rule instead
                // preselects CategoryId in the dropdown.
                var product = await _productService.GetProductByIdAsync(rule.EntityId);
                model.ProductSkuOrId = string.IsNullOrEmpty(product?.Sku) ? rule.EntityId.ToString() : product.Sku;
            }
            else
                model.CategoryId = rule.EntityId;
        }

        // Uses "Rules.AllSalespeople" for value "0", so the form's all-salespeople option reads
        // the same as the grid.
        model.AvailableSalespeople = await PrepareSalespeopleSelectListAsync(true, "Rules.AllSalespeople");

        // No "All" item here, since a rule has exactly one scope.
        model.AvailableScopes = (await CommissionRuleScope.Product.ToSelectListAsync(false)).ToList();

        model.AvailableCategories = new List<SelectListItem>();
        // storeId 0 with showHidden true lists every category, hidden ones included. The ">>"
        // breadcrumb separates categories with the same name, for example "Parent >> Child".
        foreach (var category in await _categoryService.GetAllCategoriesAsync(storeId: 0, showHidden: true))
            model.AvailableCategories.Add(new SelectListItem
            {
                Text = await _categoryService.GetFormattedBreadCrumbAsync(category, null, ">>"),
                Value = category.Id.ToString()
            });

        return model;
    }

    #endregion

    #region Commission report

    /// <summary>
    /// Prepares the commission report search model.
    /// </summary>
    public virtual async Task<CommissionReportSearchModel> PrepareReportSearchModelAsync(CommissionReportSearchModel searchModel)
    {
        ArgumentNullException.ThrowIfNull(searchModel);

        // The salesperson filter starts with "All", value "0".
        searchModel.AvailableSalespeople = await PrepareSalespeopleSelectListAsync(true);

        // Lists every CommissionStatus value; the "All" item at index 0, value "0", is later read
        // as no status filter.
        searchModel.AvailableStatuses = (await CommissionStatus.Pending.ToSelectListAsync(false)).ToList();
        searchModel.AvailableStatuses.Insert(0, new SelectListItem { Text = await GetPluginResourceAsync("Common.All"), Value = "0" });

        searchModel.SetGridPageSize();

        return searchModel;
    }

    /// <summary>
    /// Resolves the store-timezone calendar range covered by the selected dates, expressed in UTC (inclusive end).
    /// </summary>
    private async Task<(DateTime? createdFromUtc, DateTime? createdToUtc)> ResolveDateRangeAsync(CommissionReportSearchModel searchModel)
    {
        // Dates are read as calendar days in the current user's time zone as reported by the
        // date-time helper.
        var timeZone = await _dateTimeHelper.GetCurrentTimeZoneAsync();

        DateTime? createdFromUtc = null;
        DateTime? createdToUtc = null;

        if (searchModel.SearchStartDate is not null)
        {
            // The start date is taken as local midnight of that day and converted to UTC.
            createdFromUtc = _dateTimeHelper.ConvertToUtcTime(searchModel.SearchStartDate.Value, timeZone);
        }

        if (searchModel.SearchEndDate is not null)
        {
            // The end is made inclusive: a day is added and one second removed, so end date D
            // covers local time up to D 23:59:59 before conversion to UTC. A missing date leaves
            // that side of the range null.
            createdToUtc = _dateTimeHelper.ConvertToUtcTime(searchModel.SearchEndDate.Value.AddDays(1).AddSeconds(-1), timeZone);
        }

        return (createdFromUtc, createdToUtc);
    }

    /// <summary>
    /// Prepares the commission report list model.
    /// </summary>
    public virtual async Task<CommissionReportListModel> PrepareReportListModelAsync(CommissionReportSearchModel searchModel)
    {
        ArgumentNullException.ThrowIfNull(searchModel);

        // Uses the same range helper as PrepareTotalsModelAsync, so grid and totals cover the same
        // dates.
        var (createdFromUtc, createdToUtc) = await ResolveDateRangeAsync(searchModel);

        // Status 0 (the "All" item) becomes null; any positive id is cast to the enum.
        CommissionStatus? status = searchModel.SearchStatusId > 0 ? (CommissionStatus)searchModel.SearchStatusId : null;

        // Store 0 and a null payout id are passed, so only salesperson, status and dates narrow
        // the search.
        var commissions = await _orderCommissionService.SearchAsync(
            salespersonId: searchModel.SearchSalespersonId,
            storeId: 0,
            status: status,
            createdFromUtc: createdFromUtc,
            createdToUtc: createdToUtc,
            payoutId: null,
            pageIndex: searchModel.Page - 1,
            pageSize: searchModel.PageSize);

        // The cache lives only for this call's rows; a page with ten commissions of one
        // salesperson resolves that name once.
        var nameCache = new Dictionary<int, string>();

        return await new CommissionReportListModel().PrepareToGridAsync(searchModel, commissions, () =>
        {
            return commissions.SelectAwait(async commission => await PrepareOrderCommissionRowAsync(commission, nameCache));
        });
    }

    /// <summary>
    /// Prepares the model of a single order commission row.
    /// </summary>
    private async Task<OrderCommissionModel> PrepareOrderCommissionRowAsync(OrderCommission commission, IDictionary<int, string> nameCache)
    {
        // Missing names are resolved through ResolveSalespersonNameAsync and stored, "#id" results
        // included, so a deleted salesperson is also looked up only once.
        if (!nameCache.TryGetValue(commission.SalespersonId, out var name))
        {
            name = await ResolveSalespersonNameAsync(commission.SalespersonId);
            nameCache[commission.SalespersonId] = name;
        }

        // A pending adjustment exists only for paid-out commissions: ReversedAmount minus
        // ReversedAmountSettled, floored at 0. With 30 reversed and 10 settled it is 20; with 10
        // reversed and 30 settled it is 0. All other statuses get 0.
        var pendingAdjustment = commission.Status == CommissionStatus.PaidOut
            ? Math.Max(0, commission.ReversedAmount - commission.ReversedAmountSettled)
            : 0M;

        // CommissionableBase is kept raw next to its formatted text. The percent uses "0.##" plus
        // a sign, so 12.50 becomes "12.5%". StatusText comes from the enum's localization, while
        // the plain text and tooltip come from plugin resources.
        return new OrderCommissionModel
        {
            Id = commission.Id,
            OrderId = commission.OrderId,
            SalespersonName = name,
            AccruedOn = commission.AccruedOnUtc is null
                ? null
                : await _dateTimeHelper.ConvertToUserTimeAsync(commission.AccruedOnUtc.Value, DateTimeKind.Utc),
            CommissionableBase = commission.CommissionableBase,
            BaseText = await FormatMoneyAsync(commission.CommissionableBase),
            PercentText = $"{commission.CommissionPercentEffective:0.##}%",
            AmountText = await FormatMoneyAsync(commission.Amount),
            ReversedText = await FormatMoneyAsync(commission.ReversedAmount),
            NetText = await FormatMoneyAsync(commission.NetAmount),
            StatusText = await _localizationService.GetLocalizedEnumAsync(commission.Status),
            StatusPlainText = await CommissionStatusPlainTextAsync(commission.Status),
            StatusTooltip = await CommissionStatusTooltipAsync(commission.Status),
            StatusBadgeClass = CommissionStatusBadgeClass(commission.Status),
            AttributionSourceText = await _localizationService.GetLocalizedEnumAsync(commission.AttributionSource),
            PayoutId = commission.PayoutId,
            HasPendingAdjustment = pendingAdjustment > 0,
            PendingAdjustmentText = pendingAdjustment > 0 ? await FormatMoneyAsync(pendingAdjustment) : null
        };
    }

    /// <summary>
    /// Prepares the commission totals summary for the current filter.
    /// </summary>
    public virtual async Task<CommissionTotalsModel> PrepareTotalsModelAsync(CommissionReportSearchModel searchModel)
    {
        ArgumentNullException.ThrowIfNull(searchModel);

        var (createdFromUtc, createdToUtc) = await ResolveDateRangeAsync(searchModel);

        // Same status mapping as the report grid: 0 means no status filter.
        CommissionStatus? status = searchModel.SearchStatusId > 0 ? (CommissionStatus)searchModel.SearchStatusId : null;

        // The same filters are used without paging, so the totals cover every matching commission,
        // not only the rows on the visible page.
        var totals = await _orderCommissionService.GetTotalsAsync(
            salespersonId: searchModel.SearchSalespersonId,
            storeId: 0,
            status: status,
            createdFromUtc: createdFromUtc,
            createdToUtc: createdToUtc);

        // Each total is formatted separately, and each format call repeats the currency lookup.
        return new CommissionTotalsModel
        {
            AccruedText = await FormatMoneyAsync(totals.Accrued),
            ReversedText = await FormatMoneyAsync(totals.Reversed),
            NetText = await FormatMoneyAsync(totals.Net),
            PaidOutText = await FormatMoneyAsync(totals.PaidOut),
            PayableText = await FormatMoneyAsync(totals.Payable),
            PendingAdjustmentsText = await FormatMoneyAsync(totals.PendingAdjustments)
        };
    }

    #endregion

    #region Payouts

    /// <summary>
    /// Prepares the commission payout search model.
    /// </summary>
    public virtual async Task<CommissionPayoutSearchModel> PreparePayoutSearchModelAsync(CommissionPayoutSearchModel searchModel)
    {
        ArgumentNullException.ThrowIfNull(searchModel);

        // The salesperson filter starts with "All", value "0".
        searchModel.AvailableSalespeople = await PrepareSalespeopleSelectListAsync(true);

        // Lists every PayoutStatus value with an "All" item, value "0", inserted at index 0.
        searchModel.AvailableStatuses = (await PayoutStatus.Draft.ToSelectListAsync(false)).ToList();
        searchModel.AvailableStatuses.Insert(0, new SelectListItem { Text = await GetPluginResourceAsync("Common.All"), Value = "0" });

        // A single-row page is read only for TotalCount, so HasAny ignores the filters.
        var payouts = await _payoutService.GetAllPayoutsAsync(pageIndex: 0, pageSize: 1);
        searchModel.HasAny = payouts.TotalCount > 0;

        searchModel.SetGridPageSize();

        return searchModel;
    }

    /// <summary>
    /// Prepares the commission payout list model.
    /// </summary>
    public virtual async Task<CommissionPayoutListModel> PreparePayoutListModelAsync(CommissionPayoutSearchModel searchModel)
    {
        ArgumentNullException.ThrowIfNull(searchModel);

        // Status 0 becomes null, any positive id is cast to PayoutStatus; the store is fixed at 0
        // in the query.
        PayoutStatus? status = searchModel.SearchStatusId > 0 ? (PayoutStatus)searchModel.SearchStatusId : null;

        var payouts = await _payoutService.GetAllPayoutsAsync(
            salespersonId: searchModel.SearchSalespersonId,
            storeId: 0,
            status: status,
            pageIndex: searchModel.Page - 1,
            pageSize: searchModel.PageSize);

        // A per-call name cache, as in the report grid, so repeated salespeople on one page are
        // resolved once.
        var nameCache = new Dictionary<int, string>();

        return await new CommissionPayoutListModel().PrepareToGridAsync(searchModel, payouts, () =>
        {
            return payouts.SelectAwait(async payout =>
            {
                if (!nameCache.TryGetValue(payout.SalespersonId, out var name))
                {
                    name = await ResolveSalespersonNameAsync(payout.SalespersonId);
                    nameCache[payout.SalespersonId] = name;
                }

                return new CommissionPayoutModel
                {
                    Id = payout.Id,
                    SalespersonId = payout.SalespersonId,
                    SalespersonName = name,
                    PeriodStart = await _dateTimeHelper.ConvertToUserTimeAsync(payout.PeriodStartUtc, DateTimeKind.Utc),
                    PeriodEnd = await _dateTimeHelper.ConvertToUserTimeAsync(payout.PeriodEndUtc, DateTimeKind.Utc),
                    TotalAmount = payout.TotalAmount,
                    TotalText = await FormatMoneyAsync(payout.TotalAmount),
                    StatusId = payout.StatusId,
                    StatusText = await _localizationService.GetLocalizedEnumAsync(payout.Status),
                    StatusBadgeClass = PayoutStatusBadgeClass(payout.Status),
                    Reference = payout.Reference,
                    PaidOn = payout.PaidOnUtc is null
                        ? null
                        : await _dateTimeHelper.ConvertToUserTimeAsync(payout.PaidOnUtc.Value, DateTimeKind.Utc),
                    CreatedOn = await _dateTimeHelper.ConvertToUserTimeAsync(payout.CreatedOnUtc, DateTimeKind.Utc)
                };
            });
        });
    }

    /// <summary>
    /// Prepares the payout model including its commissions.
    /// </summary>
    public virtual async Task<CommissionPayoutModel> PreparePayoutModelAsync(CommissionPayout payout)
    {
        ArgumentNullException.ThrowIfNull(payout);

        // The header mapping repeats the grid row mapping, so a change to one has to be made in
        // the other as well.
        var model = new CommissionPayoutModel
        {
            Id = payout.Id,
            SalespersonId = payout.SalespersonId,
            SalespersonName = await ResolveSalespersonNameAsync(payout.SalespersonId),
            PeriodStart = await _dateTimeHelper.ConvertToUserTimeAsync(payout.PeriodStartUtc, DateTimeKind.Utc),
            PeriodEnd = await _dateTimeHelper.ConvertToUserTimeAsync(payout.PeriodEndUtc, DateTimeKind.Utc),
            TotalAmount = payout.TotalAmount,
            TotalText = await FormatMoneyAsync(payout.TotalAmount),
            StatusId = payout.StatusId,
            StatusText = await _localizationService.GetLocalizedEnumAsync(payout.Status),
            StatusBadgeClass = PayoutStatusBadgeClass(payout.Status),
            Reference = payout.Reference,
            PaidOn = payout.PaidOnUtc is null
                ? null
                : await _dateTimeHelper.ConvertToUserTimeAsync(payout.PaidOnUtc.Value, DateTimeKind.Utc),
            CreatedOn = await _dateTimeHelper.ConvertToUserTimeAsync(payout.CreatedOnUtc, DateTimeKind.Utc)
        };

        // Every commission tied to this payout is loaded as a single page; no other filters are
        // set here.
        var commissions = await _orderCommissionService.SearchAsync(payoutId: payout.Id, pageSize: int.MaxValue);

        // A fresh cache for this payout's rows, which reuse the report row builder, including its
        // pending-adjustment figures.
        var nameCache = new Dictionary<int, string>();

        foreach (var commission in commissions)
            model.Commissions.Add(await PrepareOrderCommissionRowAsync(commission, nameCache));

        return model;
    }

    /// <summary>
    /// Prepares the payout creation model (salespeople select plus a preview of the selected period).
    /// </summary>
    public virtual async Task<PayoutCreateModel> PreparePayoutCreateModelAsync(PayoutCreateModel model, bool computePreview)
    {
        ArgumentNullException.ThrowIfNull(model);

        // No "All" item, since a payout is created for one salesperson.
        model.AvailableSalespeople = await PrepareSalespeopleSelectListAsync(false);

        // The preview runs only when requested and when a salesperson and both dates are set.
        // Otherwise Previewed and the preview texts keep whatever the incoming model holds.
        if (computePreview && model.SalespersonId > 0 && model.PeriodStart.HasValue && model.PeriodEnd.HasValue)
        {
            //period bounds are inclusive calendar dates in the store/admin timezone
            var timeZone = await _dateTimeHelper.GetCurrentTimeZoneAsync();
            var periodStartUtc = _dateTimeHelper.ConvertToUtcTime(model.PeriodStart.Value, timeZone);
            // The same inclusive-end rule as the report range: the end day is extended to 23:59:59
            // local time, then converted to UTC.
            var periodEndUtc = _dateTimeHelper.ConvertToUtcTime(model.PeriodEnd.Value.AddDays(1).AddSeconds(-1), timeZone);

            // Store 0 is passed; which commissions qualify and how SuggestedTotal is derived is
            // decided by PreviewAsync.
            var preview = await _payoutService.PreviewAsync(model.SalespersonId, 0, periodStartUtc, periodEndUtc);

            model.Previewed = true;
            model.PreviewCount = preview.Commissions.Count;
            model.PreviewNetText = await FormatMoneyAsync(preview.CommissionsNet);
            model.PreviewAdjustmentsText = await FormatMoneyAsync(preview.PendingAdjustments);
            model.PreviewTotalText = await FormatMoneyAsync(preview.SuggestedTotal);
        }

        return model;
    }

    #endregion

    #region Order panel

    /// <summary>
    /// Prepares the commission panel of an order detail page (assign or view the attributed commission).
    /// </summary>
    public virtual async Task<OrderCommissionPanelModel> PrepareOrderPanelModelAsync(int orderId)
    {
        // The order id is used as given, with no check that such an order exists.
        var model = new OrderCommissionPanelModel { OrderId = orderId };

        // With no current commission, HasCommission stays false and only the salesperson list
        // below is filled.
        var commission = await _orderCommissionService.GetCurrentForOrderAsync(orderId);
        if (commission is not null)
        {
            model.HasCommission = true;
            model.CommissionId = commission.Id;
            model.SalespersonId = commission.SalespersonId;
            model.SalespersonName = await ResolveSalespersonNameAsync(commission.SalespersonId);
            model.StatusText = await CommissionStatusPlainTextAsync(commission.Status);
            model.StatusTooltip = await CommissionStatusTooltipAsync(commission.Status);
            model.StatusBadgeClass = CommissionStatusBadgeClass(commission.Status);
            model.AttributionSourceText = await _localizationService.GetLocalizedEnumAsync(commission.AttributionSource);
            model.BaseText = await FormatMoneyAsync(commission.CommissionableBase);
            model.PercentText = $"{commission.CommissionPercentEffective:0.##}%";
            model.AmountText = await FormatMoneyAsync(commission.Amount);
            model.ReversedText = await FormatMoneyAsync(commission.ReversedAmount);
            model.NetText = await FormatMoneyAsync(commission.NetAmount);
            model.Notes = commission.Notes;
            model.IsPaidOut = commission.Status == CommissionStatus.PaidOut;
            // IsAccrued is true only for Accrued and PartiallyReversed; Pending, Reversed and
            // PaidOut leave it false.
            model.IsAccrued = commission.Status is CommissionStatus.Accrued or CommissionStatus.PartiallyReversed;
            // The assign dropdown starts on the salesperson the commission is already attributed
            // to.
            model.AssignSalespersonId = commission.SalespersonId;

            // Same rule as the report rows: only a paid-out commission can show reversed but
            // unsettled money, floored at 0.
            var pendingAdjustment = commission.Status == CommissionStatus.PaidOut
                ? Math.Max(0, commission.ReversedAmount - commission.ReversedAmountSettled)
                : 0M;
            model.HasPendingAdjustment = pendingAdjustment > 0;
            model.PendingAdjustmentText = pendingAdjustment > 0 ? await FormatMoneyAsync(pendingAdjustment) : null;
        }

        // The third argument is true here, unlike the shared select-list helper, so this list may
        // hold a different set of salespeople.
        var salespeople = await _salespersonService.GetAllSalespeopleAsync(null, 0, true, 0, int.MaxValue);
        // The item whose id equals model.SalespersonId is marked selected; without a commission
        // that id keeps its default value.
        foreach (var salesperson in salespeople)
            model.AvailableSalespeople.Add(new SelectListItem
            {
                Text = await ResolveSalespersonNameAsync(salesperson),
                Value = salesperson.Id.ToString(),
                Selected = salesperson.Id == model.SalespersonId
            });

        return model;
    }

    #endregion
}
