using Nop.Core;
using Nop.Plugin.Misc.SalesCommissions.Domain;

namespace Nop.Plugin.Misc.SalesCommissions.Services;

/// <summary>
/// CRUD and resolution for commission rules.
/// </summary>
public interface ICommissionRuleService
{
    /// <summary>
    /// Gets a commission rule by identifier, or null.
    /// </summary>
    Task<CommissionRule> GetRuleByIdAsync(int ruleId);

    /// <summary>
    /// Gets a filtered page of commission rules.
    /// </summary>
    Task<IPagedList<CommissionRule>> GetAllRulesAsync(int salespersonId = 0, CommissionRuleScope? scope = null,
        int storeId = 0, int pageIndex = 0, int pageSize = int.MaxValue);

    /// <summary>
    /// Resolves the single most specific rule covering a line, or null when nothing applies.
    /// </summary>
    Task<CommissionRule> ResolveRuleAsync(int salespersonId, int productId, IList<int> categoryIds, int storeId);

    /// <summary>
    /// Inserts a commission rule.
    /// </summary>
    Task InsertRuleAsync(CommissionRule rule);

    /// <summary>
    /// Updates a commission rule.
    /// </summary>
    Task UpdateRuleAsync(CommissionRule rule);

    /// <summary>
    /// Deletes a commission rule.
    /// </summary>
    Task DeleteRuleAsync(CommissionRule rule);
}
