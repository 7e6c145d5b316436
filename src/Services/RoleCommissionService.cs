using System.Linq;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Data;
using Nop.Plugin.Misc.SalesCommissions.Domain;
using Nop.Services.Customers;

namespace Nop.Plugin.Misc.SalesCommissions.Services;

/// <summary>
/// Role commission service.
/// </summary>
public class RoleCommissionService : IRoleCommissionService
{
    #region Fields

    private readonly ICustomerService _customerService;
    private readonly IRepository<RoleCommission> _roleCommissionRepository;

    #endregion

    #region Ctor

    public RoleCommissionService(
        ICustomerService customerService,
        IRepository<RoleCommission> roleCommissionRepository)
    {
        _customerService = customerService;
        _roleCommissionRepository = roleCommissionRepository;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Gets a role commission by identifier.
    /// </summary>
    /// <param name="roleCommissionId">Role commission identifier.</param>
    /// <returns>Role commission.</returns>
    public virtual async Task<RoleCommission> GetRoleCommissionByIdAsync(int roleCommissionId)
    {
        // Ids of zero or below never reach the repository and return null.
        if (roleCommissionId <= 0)
            return null;

        return await _roleCommissionRepository.GetByIdAsync(roleCommissionId);
    }

    /// <summary>
    /// Gets all role commissions.
    /// </summary>
    /// <param name="storeId">Filter by store identifier.</param>
    /// <param name="pageIndex">Page index.</param>
    /// <param name="pageSize">Page size.</param>
    /// <returns>Paged list of role commissions.</returns>
    public virtual async Task<IPagedList<RoleCommission>> GetAllRoleCommissionsAsync(
        int storeId = 0, 
        int pageIndex = 0, 
        int pageSize = int.MaxValue)
    {
        return await _roleCommissionRepository.GetAllPagedAsync(query =>
        {
            if (storeId > 0)
                query = query.Where(rc => rc.StoreId == storeId || rc.StoreId == 0);

            // Id as the final key keeps paging stable when several rows share a Priority.
            return query.OrderByDescending(rc => rc.Priority).ThenBy(rc => rc.Id);
        }, pageIndex, pageSize);
    }

    /// <summary>
    /// Gets the best (highest priority) role commission for a customer.
    /// </summary>
    /// <param name="customer">Customer.</param>
    /// <param name="storeId">Store identifier.</param>
    /// <returns>Role commission if found.</returns>
    public virtual async Task<RoleCommission> GetBestForCustomerAsync(Customer customer, int storeId)
    {
        if (customer == null)
            return null;

        var roles = await _customerService.GetCustomerRolesAsync(customer);
        // A customer with no roles cannot match any row, so the database query is skipped.
        if (roles.Count == 0)
            return null;

        var roleIds = roles.Select(r => r.Id).ToArray();

        // Matches rows for any of the customer's roles in this store or in store 0, which acts as
        // the all-stores entry. Inactive rows are never considered.
        var allCommissions = await _roleCommissionRepository.GetAllAsync(query => 
            query.Where(rc => 
                rc.Active &&
                roleIds.Contains(rc.CustomerRoleId) &&
                (rc.StoreId == storeId || rc.StoreId == 0)));

        // Ties are broken by higher Percent, then by the store-specific row over the store 0 row.
        // With Priority 5 in both, a 7% store-0 row beats a 5% store-3 row, while two 5% rows go
        // to the one for store 3.
        return allCommissions
            .OrderByDescending(rc => rc.Priority)
            .ThenByDescending(rc => rc.Percent)
            .ThenByDescending(rc => rc.StoreId)
            .FirstOrDefault();
    }

    /// <summary>
    /// Checks if a role commission exists for a specific role and store.
    /// </summary>
    /// <param name="customerRoleId">Customer role identifier.</param>
    /// <param name="storeId">Store identifier.</param>
    /// <param name="excludeId">Role commission identifier to exclude (for updates).</param>
    /// <returns>True if exists, false otherwise.</returns>
    public virtual async Task<bool> ExistsForRoleAsync(int customerRoleId, int storeId, int excludeId = 0)
    {
        // This matches the exact StoreId only, so a store 0 row does not count as a duplicate for
        // store 3. Pass the edited row's Id as excludeId so that row does not conflict with
        // itself. With the default of 0, every row is checked.
        var matches = await _roleCommissionRepository.GetAllAsync(query => 
            query.Where(rc => 
                rc.CustomerRoleId == customerRoleId && 
                rc.StoreId == storeId && 
                rc.Id != excludeId));

        return matches.Count > 0;
    }

    /// <summary>
    /// Inserts a role commission.
    /// </summary>
    /// <param name="roleCommission">Role commission.</param>
    public virtual async Task InsertRoleCommissionAsync(RoleCommission roleCommission)
    {
        ArgumentNullException.ThrowIfNull(roleCommission);

        // Both timestamps take the same value, so a new row shows equal created and updated times.
        roleCommission.CreatedOnUtc = DateTime.UtcNow;
        roleCommission.UpdatedOnUtc = roleCommission.CreatedOnUtc;

        await _roleCommissionRepository.InsertAsync(roleCommission);
    }

    /// <summary>
    /// Updates a role commission.
    /// </summary>
    /// <param name="roleCommission">Role commission.</param>
    public virtual async Task UpdateRoleCommissionAsync(RoleCommission roleCommission)
    {
        ArgumentNullException.ThrowIfNull(roleCommission);

        roleCommission.UpdatedOnUtc = DateTime.UtcNow;

        await _roleCommissionRepository.UpdateAsync(roleCommission);
    }

    /// <summary>
    /// Deletes a role commission.
    /// </summary>
    /// <param name="roleCommission">Role commission.</param>
    public virtual async Task DeleteRoleCommissionAsync(RoleCommission roleCommission)
    {
        ArgumentNullException.ThrowIfNull(roleCommission);

        await _roleCommissionRepository.DeleteAsync(roleCommission);
    }

    #endregion
}
