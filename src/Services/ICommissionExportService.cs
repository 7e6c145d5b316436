using Nop.Plugin.Misc.SalesCommissions.Domain;
using Nop.Plugin.Misc.SalesCommissions.Services.Pdf;

namespace Nop.Plugin.Misc.SalesCommissions.Services;

/// <summary>
/// Shapes and renders commission statements.
/// </summary>
public interface ICommissionExportService
{
    /// <summary>
    /// Statement source for a salesperson's ledger entries filtered like the report grid.
    /// </summary>
    Task<CommissionStatementSource> BuildStatementAsync(int salespersonId, int storeId,
        CommissionStatus? status, DateTime? createdFromUtc, DateTime? createdToUtc);

    /// <summary>
    /// Statement source for a payout.
    /// </summary>
    Task<CommissionStatementSource> BuildPayoutStatementAsync(CommissionPayout payout);

    /// <summary>
    /// CSV bytes for the statement.
    /// </summary>
    byte[] ExportCsv(CommissionStatementSource source);

    /// <summary>
    /// PDF bytes for the statement.
    /// </summary>
    byte[] ExportPdf(CommissionStatementSource source);
}
