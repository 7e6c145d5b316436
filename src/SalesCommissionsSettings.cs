using Nop.Core.Configuration;
using Nop.Plugin.Misc.SalesCommissions.Domain;

namespace Nop.Plugin.Misc.SalesCommissions;

/// <summary>
/// Commission policy for the store.
/// </summary>
public class SalesCommissionsSettings : ISettings
{
    /// <summary>
    /// Gets or sets the accrual trigger (accrue when paid vs. when fulfilled).
    /// </summary>
    public AccrualTrigger AccrualTrigger { get; set; } = AccrualTrigger.OnPaid;

    /// <summary>
    /// Gets or sets the commission basis (line subtotal, order total, or margin).
    /// </summary>
    public CommissionBasis CommissionBasis { get; set; } = CommissionBasis.LineSubtotalExclTax;

    /// <summary>
    /// Gets or sets a value indicating whether the base includes shipping charges.
    /// </summary>
    public bool IncludeShippingInBase { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether a single order-level discount is deducted
    /// proportionally from the commissionable base.
    /// </summary>
    public bool DeductOrderLevelDiscountProportionally { get; set; } = true;

    /// <summary>
    /// Gets or sets a value indicating whether an accrual triggers a compensating reversal
    /// when the order is cancelled.
    /// </summary>
    public bool ReverseOnCancellation { get; set; } = true;

    /// <summary>
    /// Gets or sets a value indicating whether an accrual triggers a compensating reversal
    /// when the order is refunded or voided (partial or full).
    /// </summary>
    public bool ReverseOnRefund { get; set; } = true;

    /// <summary>
    /// Gets or sets a value indicating whether the user↔salesperson link is seeded from
    /// nopCommerce's native affiliate assignment.
    /// </summary>
    public bool MapAffiliateToSalesperson { get; set; }

    /// <summary>
    /// Gets or sets the key of the order custom value (set by a point-of-sale order) whose value
    /// resolves to a salesperson by <see cref="Domain.Salesperson.CustomerId"/>.
    /// </summary>
    public string PosCustomValueKey { get; set; } = "SC.SalespersonCustomerId";

    /// <summary>
    /// Gets or sets a value indicating whether orders without an explicit attribution are
    /// attributed automatically.
    /// </summary>
    public bool AutoAttributeStoreDefault { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether uninstalling the plugin drops the plugin
    /// tables and per-order data. Defaults to preserving data.
    /// </summary>
    public bool DeleteDataOnUninstall { get; set; }

    /// <summary>
    /// Gets or sets the product purchase URL shown when a license is required.
    /// </summary>
    public string PurchaseUrl { get; set; } = "https://purchase.example";

    /// <summary>
    /// Gets or sets the applied license key (entered by the admin). Empty means unlicensed.
    /// </summary>
    public string LicenseKey { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the cached server response for <see cref="LicenseKey"/>. Empty when
    /// unlicensed or not yet validated.
    /// </summary>
    public string OnlineValidationResponse { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the UTC timestamp the cache was last refreshed (ISO-8601). Empty if none.
    /// </summary>
    public string OnlineValidationReceivedAtUtc { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets when the current run of Revoked answers began (ISO-8601, empty if none).
    /// </summary>
    public string OnlineValidationRevokedFirstSeenAtUtc { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets when the current run of NotFound answers began (ISO-8601, empty if none).
    /// </summary>
    public string OnlineValidationNotFoundFirstSeenAtUtc { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the UTC timestamp of the most recent refresh attempt.
    /// </summary>
    public string OnlineValidationLastAttemptAtUtc { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the last refresh failure message. Empty when the last attempt
    /// contacted the server successfully.
    /// </summary>
    public string OnlineValidationLastError { get; set; } = string.Empty;
}
