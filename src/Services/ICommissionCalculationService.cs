using Nop.Core.Domain.Orders;
using Nop.Plugin.Misc.SalesCommissions.Domain;
using Nop.Services.Common;

namespace Nop.Plugin.Misc.SalesCommissions.Services;

/// <summary>
/// Computes commission for an order without persisting anything.
/// </summary>
public interface ICommissionCalculationService
{
    /// <summary>
    /// Per-line and total commission for <paramref name="order"/> credited to
    /// <paramref name="salesperson"/>.
    /// </summary>
    Task<CommissionComputation> ComputeAsync(Order order, Salesperson salesperson);
}
