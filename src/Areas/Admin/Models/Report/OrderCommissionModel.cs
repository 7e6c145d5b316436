using System;
using Nop.Web.Framework.Models;

namespace Nop.Plugin.Misc.SalesCommissions.Areas.Admin.Models.Report;

/// <summary>One report row per accrual.</summary>
public record OrderCommissionModel : BaseNopEntityModel
{
    public int OrderId { get; set; }

    public string SalespersonName { get; set; }

    public DateTime? AccruedOn { get; set; }

    /// <summary>
    /// Base, percent and amount arrive as formatted text, and no arithmetic is done on them here.
    /// </summary>
    public string BaseText { get; set; }

    public decimal CommissionableBase { get; set; }

    public string PercentText { get; set; }

    public string AmountText { get; set; }

    public string ReversedText { get; set; }

    public string NetText { get; set; }

    public string StatusText { get; set; }

    public string StatusPlainText { get; set; }

    public string StatusTooltip { get; set; }

    public string StatusBadgeClass { get; set; }

    public string AttributionSourceText { get; set; }

    /// <summary>The accrual's payout id; null while it's not paid out.</summary>
    public int? PayoutId { get; set; }

    /// <summary>Pending adjustment text for the row; null when none.</summary>
    public string PendingAdjustmentText { get; set; }

    /// <summary>
    /// This is set apart from PendingAdjustmentText, so whoever fills the row must keep the flag
    /// and the text in agreement.
    /// </summary>
    public bool HasPendingAdjustment { get; set; }
}
