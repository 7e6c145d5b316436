using Nop.Core;
using Nop.Plugin.Misc.SalesCommissions.Domain;

namespace Nop.Plugin.Misc.SalesCommissions.Services;

/// <summary>
/// CRUD and lookups for salespeople.
/// </summary>
public interface ISalespersonService
{
    /// <summary>
    /// Gets a sales person by identifier, or null.
    /// </summary>
    Task<Salesperson> GetSalespersonByIdAsync(int salespersonId);

    /// <summary>
    /// Gets the sales person profile for a customer in a store, or null.
    /// </summary>
    Task<Salesperson> GetSalespersonByCustomerIdAsync(int customerId, int storeId);

    /// <summary>
    /// Gets the sales person mapped to an affiliate in a store, or null.
    /// </summary>
    Task<Salesperson> GetSalespersonByAffiliateIdAsync(int affiliateId, int storeId);

    /// <summary>
    /// Gets the sales person flagged as the store's default, or null.
    /// </summary>
    Task<Salesperson> GetDefaultForStoreAsync(int storeId);

    /// <summary>
    /// Gets a filtered page of sales people.
    /// </summary>
    Task<IPagedList<Salesperson>> GetAllSalespeopleAsync(string name = null, int storeId = 0,
        bool activeOnly = false, int pageIndex = 0, int pageSize = int.MaxValue);

    /// <summary>
    /// Inserts a sales person.
    /// </summary>
    Task InsertSalespersonAsync(Salesperson salesperson);

    /// <summary>
    /// Updates a sales person.
    /// </summary>
    Task UpdateSalespersonAsync(Salesperson salesperson);

    /// <summary>
    /// Deletes a sales person.
    /// </summary>
    Task DeleteSalespersonAsync(Salesperson salesperson);

    /// <summary>
    /// Clears the default flag on sibling profiles when this one is flagged as the store default.
    /// </summary>
    Task EnsureSingleDefaultForStoreAsync(Salesperson salesperson);
}
