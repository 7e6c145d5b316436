using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Data;
using Nop.Plugin.Misc.SalesCommissions.Domain;

namespace Nop.Plugin.Misc.SalesCommissions.Services;

/// <summary>
/// Salesperson service.
/// </summary>
public class SalespersonService : ISalespersonService
{
    #region Fields

    private readonly IRepository<Customer> _customerRepository;
    private readonly IRepository<Salesperson> _salespersonRepository;

    #endregion

    #region Ctor

    public SalespersonService(
        IRepository<Customer> customerRepository,
        IRepository<Salesperson> salespersonRepository)
    {
        _customerRepository = customerRepository;
        _salespersonRepository = salespersonRepository;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Gets a salesperson by identifier.
    /// </summary>
    /// <param name="salespersonId">Salesperson identifier.</param>
    /// <returns>Salesperson.</returns>
    public virtual async Task<Salesperson> GetSalespersonByIdAsync(int salespersonId)
    {
        if (salespersonId <= 0)
            return null;

        var salesperson = await _salespersonRepository.GetByIdAsync(salespersonId);
        // Deletion is a soft flag, so a soft-deleted row is still found by Id and has to be hidden
        // here.
        return salesperson?.Deleted == true ? null : salesperson;
    }

    /// <summary>
    /// Gets a salesperson by customer identifier.
    /// </summary>
    /// <param name="customerId">Customer identifier.</param>
    /// <param name="storeId">Store identifier.</param>
    /// <returns>Salesperson.</returns>
    public virtual async Task<Salesperson> GetSalespersonByCustomerIdAsync(int customerId, int storeId)
    {
        if (customerId <= 0)
            return null;

        // Unlike the affiliate and default lookups, inactive salespeople are still returned here.
        // Only deleted ones are excluded.
        var salespersonRecords = await _salespersonRepository.GetAllAsync(query => 
            query.Where(s => s.CustomerId == customerId && !s.Deleted && 
                (s.StoreId == storeId || s.StoreId == 0)));

        // A store-specific record takes precedence over the store 0 record that applies to all
        // stores.
        return salespersonRecords.OrderByDescending(s => s.StoreId).FirstOrDefault();
    }

    /// <summary>
    /// Gets a salesperson by affiliate identifier.
    /// </summary>
    /// <param name="affiliateId">Affiliate identifier.</param>
    /// <param name="storeId">Store identifier.</param>
    /// <returns>Salesperson.</returns>
    public virtual async Task<Salesperson> GetSalespersonByAffiliateIdAsync(int affiliateId, int storeId)
    {
        if (affiliateId <= 0)
            return null;

        var salespersonRecords = await _salespersonRepository.GetAllAsync(query => 
            query.Where(s => s.AffiliateId == affiliateId && s.Active && !s.Deleted && 
                (s.StoreId == storeId || s.StoreId == 0)));

        return salespersonRecords.OrderByDescending(s => s.StoreId).FirstOrDefault();
    }

    /// <summary>
    /// Gets the default salesperson for a store.
    /// </summary>
    /// <param name="storeId">Store identifier.</param>
    /// <returns>Default salesperson.</returns>
    public virtual async Task<Salesperson> GetDefaultForStoreAsync(int storeId)
    {
        // A default assigned to this exact store wins over a store 0 default, because of the
        // descending StoreId order. Inactive or deleted defaults are skipped.
        var defaultSalespersonRecords = await _salespersonRepository.GetAllAsync(query => 
            query.Where(s => s.IsDefaultForStore && s.Active && !s.Deleted && 
                (s.StoreId == storeId || s.StoreId == 0)));

        return defaultSalespersonRecords.OrderByDescending(s => s.StoreId).FirstOrDefault();
    }

    /// <summary>
    /// Gets all salespeople.
    /// </summary>
    /// <param name="name">Name filter.</param>
    /// <param name="storeId">Store identifier.</param>
    /// <param name="activeOnly">Active only flag.</param>
    /// <param name="pageIndex">Page index.</param>
    /// <param name="pageSize">Page size.</param>
    /// <returns>Paged list of salespeople.</returns>
    public virtual async Task<IPagedList<Salesperson>> GetAllSalespeopleAsync(
        string name = null,
        int storeId = 0,
        bool activeOnly = false,
        int pageIndex = 0,
        int pageSize = int.MaxValue)
    {
        return await _salespersonRepository.GetAllPagedAsync(query =>
        {
            // Soft-deleted rows are always excluded, whatever the other filters are.
            query = query.Where(s => !s.Deleted);

            if (storeId > 0)
                query = query.Where(s => s.StoreId == storeId || s.StoreId == 0);

            if (activeOnly)
                query = query.Where(s => s.Active);

            // The join lets the text filter match the linked customer's email and name as well as
            // the DisplayName. A salesperson whose CustomerId has no customer row drops out only
            // when a name filter is given.
            if (!string.IsNullOrWhiteSpace(name))
                query = from salesperson in query
                       join customer in _customerRepository.Table on salesperson.CustomerId equals customer.Id
                       where salesperson.DisplayName.Contains(name) || 
                             customer.Email.Contains(name) || 
                             customer.FirstName.Contains(name) || 
                             customer.LastName.Contains(name)
                       select salesperson;

            // Id follows DisplayName so paging stays stable when names are the same.
            return query.OrderBy(s => s.DisplayName).ThenBy(s => s.Id);
        }, pageIndex, pageSize);
    }

    /// <summary>
    /// Inserts a salesperson.
    /// </summary>
    /// <param name="salesperson">Salesperson.</param>
    public virtual async Task InsertSalespersonAsync(Salesperson salesperson)
    {
        ArgumentNullException.ThrowIfNull(salesperson);

        salesperson.CreatedOnUtc = DateTime.UtcNow;
        salesperson.UpdatedOnUtc = salesperson.CreatedOnUtc;

        await _salespersonRepository.InsertAsync(salesperson);
    }

    /// <summary>
    /// Updates a salesperson.
    /// </summary>
    /// <param name="salesperson">Salesperson.</param>
    public virtual async Task UpdateSalespersonAsync(Salesperson salesperson)
    {
        ArgumentNullException.ThrowIfNull(salesperson);

        salesperson.UpdatedOnUtc = DateTime.UtcNow;

        await _salespersonRepository.UpdateAsync(salesperson);
    }

    /// <summary>
    /// Deletes a salesperson.
    /// </summary>
    /// <param name="salesperson">Salesperson.</param>
    public virtual async Task DeleteSalespersonAsync(Salesperson salesperson)
    {
        ArgumentNullException.ThrowIfNull(salesperson);

        // The row is kept and only flagged. It is also made inactive and loses its default status,
        // so it can no longer be picked as a store's default.
        salesperson.Deleted = true;
        salesperson.Active = false;
        salesperson.IsDefaultForStore = false;

        // Going through the update method also refreshes UpdatedOnUtc.
        await UpdateSalespersonAsync(salesperson);
    }

    /// <summary>
    /// Ensures only one salesperson is default for the store.
    /// </summary>
    /// <param name="salesperson">Salesperson that should be the default.</param>
    public virtual async Task EnsureSingleDefaultForStoreAsync(Salesperson salesperson)
    {
        ArgumentNullException.ThrowIfNull(salesperson);

        // Nothing happens unless the given salesperson is already marked as default. The caller
        // sets the flag, and this method only clears the others.
        if (!salesperson.IsDefaultForStore)
            return;

        // Get all other default salespeople for this store
        var existingDefaults = await _salespersonRepository.GetAllAsync(query => 
            query.Where(s => s.Id != salesperson.Id && 
                s.IsDefaultForStore && 
                !s.Deleted && 
                s.StoreId == salesperson.StoreId));

        // Only defaults with exactly the same StoreId are cleared. A store 0 default and a
        // store-specific default can both stay, and the store-specific one wins when
        // GetDefaultForStoreAsync looks up the default. The salesperson passed in is not saved
        // here.
        foreach (var existingDefault in existingDefaults)
        {
            existingDefault.IsDefaultForStore = false;
            await UpdateSalespersonAsync(existingDefault);
        }
    }

    #endregion
}
