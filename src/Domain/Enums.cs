namespace Nop.Plugin.Misc.SalesCommissions.Domain;

/// <summary>
/// Which event earns commission for an order.
/// </summary>
public enum AccrualTrigger
{
    /// <summary>
    /// The values are explicit and spaced by ten, so members can be reordered or inserted between
    /// without renumbering the existing ones.
    /// </summary>
    OnPaid = 10,

    OnCompleted = 20,

    OnPlaced = 30
}

/// <summary>
/// How an order's earner was determined.
/// </summary>
public enum AttributionSource
{
    Manual = 10,

    PosCashier = 20,

    StoreDefault = 30,

    AffiliateMap = 40
}

/// <summary>
/// What a commission rate is multiplied against.
/// </summary>
public enum CommissionBasis
{
    LineSubtotalExclTax = 10,

    LineSubtotalInclTax = 20,

    OrderTotal = 30,

    Margin = 40
}

/// <summary>
/// Which tier supplied a line's resolved commission rate.
/// </summary>
public enum CommissionRateSource
{
    /// <summary>
    /// None is 0, which is the enum's default value, so an unset field reads as None. The other
    /// enums here have no member with the value 0.
    /// </summary>
    None = 0,
    Rule = 10,
    Salesperson = 20,
    Role = 30
}

/// <summary>
/// Why an accrual was zeroed.
/// </summary>
public enum CommissionReversalReason
{
    OrderCancelled = 10,

    Refund = 20
}

/// <summary>
/// What a single commission rule applies to.
/// </summary>
public enum CommissionRuleScope
{
    Product = 10,

    Category = 20
}

/// <summary>
/// Lifecycle of a commission ledger record.
/// </summary>
public enum CommissionStatus
{
    Pending = 10,

    Accrued = 20,

    /// <summary>
    /// A record in this state keeps part of its accrual, while Reversed means the whole accrual was
    /// zeroed.
    /// </summary>
    PartiallyReversed = 30,

    Reversed = 40,

    PaidOut = 50
}

/// <summary>
/// Lifecycle of a commission payout record.
/// </summary>
public enum PayoutStatus
{
    Draft = 10,

    Paid = 20,

    Void = 30
}
