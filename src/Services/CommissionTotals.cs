namespace Nop.Plugin.Misc.SalesCommissions.Services;

/// <summary>
/// Represents commission totals
/// </summary>
public class CommissionTotals
{
    /// <summary>
    /// Gets or sets the accrued amount
    /// </summary>
    public decimal Accrued { get; set; }

    /// <summary>
    /// Gets or sets the reversed amount
    /// </summary>
    public decimal Reversed { get; set; }

    /// <summary>
    /// Gets or sets the net amount
    /// </summary>
    public decimal Net { get; set; }

    /// <summary>
    /// Gets or sets the paid-out amount
    /// </summary>
    public decimal PaidOut { get; set; }

    /// <summary>
    /// Gets or sets the payable amount
    /// </summary>
    public decimal Payable { get; set; }

    /// <summary>
    /// Gets or sets the pending adjustments
    /// </summary>
    public decimal PendingAdjustments { get; set; }
}
