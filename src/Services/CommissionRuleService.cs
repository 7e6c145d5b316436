using LinqToDB;
using Nop.Core;
using Nop.Data;
using Nop.Plugin.Misc.SalesCommissions.Domain;

namespace Nop.Plugin.Misc.SalesCommissions.Services;

/// <summary>
/// Represents the commission rule data-layer service
/// </summary>
public class CommissionRuleService : ICommissionRuleService
{
    #region Fields

    private readonly IRepository<CommissionRule> _ruleRepository;

    #endregion

    #region Ctor

    public CommissionRuleService(IRepository<CommissionRule> ruleRepository)
    {
        _ruleRepository = ruleRepository;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Gets a commission rule by identifier, or null
    /// </summary>
    /// <param name="ruleId">The identifier of the rule</param>
    /// <returns>A task that represents the asynchronous operation containing the rule or null</returns>
    public virtual async Task<CommissionRule> GetRuleByIdAsync(int ruleId)
    {
        if (ruleId <= 0)
            return null;

        return await _ruleRepository.GetByIdAsync(ruleId);
    }

    /// <summary>
    /// Gets commission rules filtered by salesperson, scope and store. Salesperson 0 and store 0 are the global
    /// "everyone and every store" values; a filter also returns those global rules
    /// </summary>
    /// <param name="salespersonId">The identifier of the salesperson; 0 to load all</param>
    /// <param name="scope">The rule scope; null to load all</param>
    /// <param name="storeId">The identifier of the store; 0 to load all</param>
    /// <param name="pageIndex">The page index</param>
    /// <param name="pageSize">The page size</param>
    /// <returns>A task that represents the asynchronous operation containing the rules</returns>
    public virtual async Task<IPagedList<CommissionRule>> GetAllRulesAsync(int salespersonId = 0,
        CommissionRuleScope? scope = null, int storeId = 0, int pageIndex = 0, int pageSize = int.MaxValue)
    {
        var scopeId = scope.HasValue ? (int)scope.Value : 0;

        return await _ruleRepository.GetAllPagedAsync(query =>
        {
            if (salespersonId > 0)
                query = query.Where(r => r.SalespersonId == salespersonId || r.SalespersonId == 0);

            if (scopeId > 0)
                query = query.Where(r => r.ScopeId == scopeId);

            // Store 0 rules apply to every store and are kept when filtering by a specific store.
            if (storeId > 0)
                query = query.Where(r => r.StoreId == storeId || r.StoreId == 0);

            // This matches the resolver's first sort key, so the list shows higher-priority rules
            // first, with Id as the tie-break.
            return query.OrderByDescending(r => r.Priority).ThenBy(r => r.Id);
        }, pageIndex, pageSize);
    }

    /// <summary>
    /// Resolves the single active commission rule for a sold product or its categories, a salesperson and a store.
    /// Priority decides first, then scope, then a salesperson-specific rule over a global one, then the higher percent.
    /// Returns null when nothing matches
    /// </summary>
    /// <param name="salespersonId">The identifier of the salesperson</param>
    /// <param name="productId">The identifier of the sold product</param>
    /// <param name="categoryIds">The identifiers of the sold product's categories</param>
    /// <param name="storeId">The identifier of the store</param>
    /// <returns>A task that represents the asynchronous operation containing the resolved rule or null</returns>
    public virtual async Task<CommissionRule> ResolveRuleAsync(int salespersonId, int productId,
        IList<int> categoryIds, int storeId)
    {
        // Null categories are treated as none, so only product rules can match.
        categoryIds ??= Array.Empty<int>();
        // An array is used for the Contains call so the category match becomes an IN list in the
        // database query.
        var categoryIdArray = categoryIds.ToArray();

        var productScopeId = (int)CommissionRuleScope.Product;
        var categoryScopeId = (int)CommissionRuleScope.Category;

        var rules = await _ruleRepository.GetAllAsync(query => query.Where(r =>
            r.Active &&
            (r.SalespersonId == salespersonId || r.SalespersonId == 0) &&
            (r.StoreId == storeId || r.StoreId == 0) &&
            ((r.ScopeId == productScopeId && r.EntityId == productId) ||
             (r.ScopeId == categoryScopeId && categoryIdArray.Contains(r.EntityId)))));

        // Ordering happens in memory after the query. A lower ScopeId wins at equal priority, and
        // since a global rule has salesperson 0, sorting that column descending puts a specific
        // rule ahead of it.
        return rules.OrderByDescending(r => r.Priority)
            .ThenBy(r => r.ScopeId)
            .ThenByDescending(r => r.SalespersonId)
            .ThenByDescending(r => r.Percent)
            .FirstOrDefault();
    }

    /// <summary>
    /// Inserts a commission rule
    /// </summary>
    /// <param name="rule">The rule to insert</param>
    /// <returns>A task that represents the asynchronous operation</returns>
    public virtual async Task InsertRuleAsync(CommissionRule rule)
    {
        ArgumentNullException.ThrowIfNull(rule);

        rule.CreatedOnUtc = DateTime.UtcNow;
        // Creation and update stamps start out equal.
        rule.UpdatedOnUtc = rule.CreatedOnUtc;

        await _ruleRepository.InsertAsync(rule);
    }

    /// <summary>
    /// Updates a commission rule
    /// </summary>
    /// <param name="rule">The rule to update</param>
    /// <returns>A task that represents the asynchronous operation</returns>
    public virtual async Task UpdateRuleAsync(CommissionRule rule)
    {
        ArgumentNullException.ThrowIfNull(rule);

        rule.UpdatedOnUtc = DateTime.UtcNow;

        await _ruleRepository.UpdateAsync(rule);
    }

    /// <summary>
    /// Deletes a commission rule
    /// </summary>
    /// <param name="rule">The rule to delete</param>
    /// <returns>A task that represents the asynchronous operation</returns>
    public virtual async Task DeleteRuleAsync(CommissionRule rule)
    {
        ArgumentNullException.ThrowIfNull(rule);

        await _ruleRepository.DeleteAsync(rule);
    }

    #endregion
}
