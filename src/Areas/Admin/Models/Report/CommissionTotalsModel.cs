using Nop.Web.Framework.Models;

namespace Nop.Plugin.Misc.SalesCommissions.Areas.Admin.Models.Report;

/// <summary>
/// Summary totals strip for the report. All values are pre-formatted strings.
/// </summary>
public record CommissionTotalsModel : BaseNopModel
{
    /// <summary>
    /// Amounts arrive as formatted text, so nothing here can sum or compare them.
    /// </summary>
    public string AccruedText { get; set; }
    public string ReversedText { get; set; }
    public string NetText { get; set; }
    public string PaidOutText { get; set; }
    public string PayableText { get; set; }
    public string PendingAdjustmentsText { get; set; }
}
