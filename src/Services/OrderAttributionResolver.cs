/*
 * Chooses which salesperson earns commission on an order by checking sources in a fixed order and
 * returning the first hit with its source tag. ResolveAsync loads the store's settings, then
 * honours an existing non-reversed commission record, then a cashier customer id read from the
 * order's custom values XML, then an affiliate mapping and a store default, each only when
 * switched on in settings. EnsureEarnerAsync turns a customer id into a salesperson, creating one
 * only when a role commission applies. The XML reader swallows parse errors, so bad data just lets
 * resolution move on.
 */
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Plugin.Misc.SalesCommissions.Domain;
using Nop.Plugin.Misc.SalesCommissions.Licensing;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Logging;
using System.Xml.Linq;

namespace Nop.Plugin.Misc.SalesCommissions.Services;

/// <summary>
/// Default <see cref="IOrderAttributionResolver"/>: authoritative pins first (order commission, POS cashier),
/// then the storefront fallbacks (affiliate map, store default).
/// </summary>
public class OrderAttributionResolver : IOrderAttributionResolver
{
    private readonly ICustomerService _customerService;
    private readonly ILogger _logger;
    private readonly IOrderCommissionService _orderCommissionService;
    private readonly IRoleCommissionService _roleCommissionService;
    private readonly ISalesCommissionsLicenseService _licenseService;
    private readonly ISalespersonService _salespersonService;
    private readonly ISettingService _settingService;

    public OrderAttributionResolver(
        ICustomerService customerService,
        ILogger logger,
        IOrderCommissionService orderCommissionService,
        IRoleCommissionService roleCommissionService,
        ISalesCommissionsLicenseService licenseService,
        ISalespersonService salespersonService,
        ISettingService settingService)
    {
        _customerService = customerService;
        _logger = logger;
        _orderCommissionService = orderCommissionService;
        _roleCommissionService = roleCommissionService;
        _licenseService = licenseService;
        _salespersonService = salespersonService;
        _settingService = settingService;
    }

    /// <inheritdoc />
    public virtual async Task<(Salesperson Salesperson, AttributionSource Source)> ResolveAsync(Order order)
    {
        ArgumentNullException.ThrowIfNull(order);

        var settings = await _settingService.LoadSettingAsync<SalesCommissionsSettings>(order.StoreId);

        // 1. An existing live current record is authoritative; otherwise the POS cashier pin.
        var current = await _orderCommissionService.GetCurrentForOrderAsync(order.Id);
        // A reversed record, or one whose salesperson can no longer be found, does not pin the
        // order, so resolution falls through to the cashier and fallbacks.
        if (current is not null && current.Status != CommissionStatus.Reversed)
        {
            var existing = await _salespersonService.GetSalespersonByIdAsync(current.SalespersonId);
            if (existing is not null)
                return (existing, current.AttributionSource);
        }

        // The lookup key comes from per-store settings; a result of 0 means no usable cashier id,
        // and the pin is skipped.
        var posCustomerId = ReadPosCustomValue(order.CustomValuesXml, settings.PosCustomValueKey);
        if (posCustomerId > 0)
        {
            // A cashier who is inactive, or who has no role commission, yields null here, so
            // attribution continues to the affiliate and store default steps.
            var cashier = await EnsureEarnerAsync(posCustomerId, order.StoreId);
            if (cashier is not null)
                return (cashier, AttributionSource.PosCashier);
        }

        // 2. Affiliate fallback (toggle in settings) — the exact affiliate-link bridge.
        if (settings.MapAffiliateToSalesperson && order.AffiliateId > 0)
        {
            var mapped = await _salespersonService.GetSalespersonByAffiliateIdAsync(order.AffiliateId, order.StoreId);
            if (mapped is not null)
                return (mapped, AttributionSource.AffiliateMap);
        }

        // 3. Store default.
        if (settings.AutoAttributeStoreDefault)
        {
            var storeDefault = await _salespersonService.GetDefaultForStoreAsync(order.StoreId);
            if (storeDefault is not null)
                return (storeDefault, AttributionSource.StoreDefault);
        }

        // No source matched: the caller gets a null salesperson with the enum's zero value as
        // source.
        return (null, 0);
    }

    /// <inheritdoc />
    public virtual async Task<Salesperson> EnsureEarnerAsync(int customerId, int storeId)
    {
        if (customerId <= 0)
            return null;

        // An existing record decides the outcome outright: an inactive one returns null and is
        // never re-registered or reactivated here.
        var existing = await _salespersonService.GetSalespersonByCustomerIdAsync(customerId, storeId);
        if (existing is not null)
            return existing.Active ? existing : null;

        var customer = await _customerService.GetCustomerByIdAsync(customerId);
        if (customer is null || customer.Deleted)
            return null;

        // A customer without a role commission earns nothing, so they are not registered as an earner.
        var match = await _roleCommissionService.GetBestForCustomerAsync(customer, storeId);
        if (match is null)
            return null;

        // The lock is read before the insert so the new record's Active flag reflects it.
        var locked = await _licenseService.IsSalespersonActivationLockedAsync(storeId);

        // DisplayName uses the full name only when it is non-empty, otherwise the email.
        var salesperson = new Salesperson
        {
            CustomerId = customerId,
            DisplayName = await _customerService.GetCustomerFullNameAsync(customer) is { Length: > 0 } fullName
                ? fullName
                : customer.Email,
            StoreId = 0,
            DefaultCommissionPercent = null,
            Active = !locked
        };
        await _salespersonService.InsertSalespersonAsync(salesperson);

        // The inactive record is still stored, so a later call finds it at the lookup above and
        // returns null without inserting or logging again.
        if (locked)
        {
            await _logger.InformationAsync(
                $"SalesCommissions: customer #{customerId} qualifies through a role commission but the trial quota " +
                "of active salespeople is spent; registered inactive.");
            return null;
        }

        return salesperson;
    }

    /// <summary>
    /// POS travels as order custom values XML: &lt;Values&gt;&lt;item&gt;&lt;key&gt;&lt;/key&gt;&lt;value&gt;&lt;/value&gt;&lt;/item&gt;&lt;/Values&gt;.
    /// Returns the customer id, or 0 when absent or unreadable.
    /// </summary>
    private static int ReadPosCustomValue(string customValuesXml, string key)
    {
        if (string.IsNullOrWhiteSpace(customValuesXml) || string.IsNullOrWhiteSpace(key))
            return 0;

        try
        {
            var root = XDocument.Parse(customValuesXml).Root;
            if (root is null)
                return 0;

            foreach (var item in root.Elements("item"))
            {
                // Keys match case-insensitively and the first matching item wins; for example key
                // "POS" against an item with key "pos" and value "42" returns 42, while a
                // non-numeric value returns 0.
                if (string.Equals(item.Element("key")?.Value, key, StringComparison.OrdinalIgnoreCase))
                    return int.TryParse(item.Element("value")?.Value, out var id) ? id : 0;
            }
        }
        catch
        {
            // Malformed custom values never break attribution; the resolver falls through.
        }

        // Also reached when no item carries the key or parsing failed.
        return 0;
    }
}
