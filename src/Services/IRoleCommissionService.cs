using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Plugin.Misc.SalesCommissions.Domain;

namespace Nop.Plugin.Misc.SalesCommissions.Services;

/// <summary>
/// CRUD and best-match resolution for role commissions.
/// </summary>
public interface IRoleCommissionService
{
    /// <summary>
    /// Gets a role commission by identifier, or null.
    /// </summary>
    Task<RoleCommission> GetRoleCommissionByIdAsync(int roleCommissionId);

    /// <summary>
    /// Gets a filtered page of role commissions.
    /// </summary>
    Task<IPagedList<RoleCommission>> GetAllRoleCommissionsAsync(int storeId = 0, int pageIndex = 0, int pageSize = int.MaxValue);

    /// <summary>
    /// Best matching role commission for a customer, or null when no mapped role applies.
    /// </summary>
    Task<RoleCommission> GetBestForCustomerAsync(Customer customer, int storeId);

    /// <summary>
    /// Whether a role commission already exists for a customer role + store, optionally excluding an id.
    /// </summary>
    Task<bool> ExistsForRoleAsync(int customerRoleId, int storeId, int excludeId = 0);

    /// <summary>
    /// Inserts a role commission.
    /// </summary>
    Task InsertRoleCommissionAsync(RoleCommission roleCommission);

    /// <summary>
    /// Updates a role commission.
    /// </summary>
    Task UpdateRoleCommissionAsync(RoleCommission roleCommission);

    /// <summary>
    /// Deletes a role commission.
    /// </summary>
    Task DeleteRoleCommissionAsync(RoleCommission roleCommission);
}
