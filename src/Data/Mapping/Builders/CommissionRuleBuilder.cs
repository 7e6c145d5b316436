/*
 * Defines the table columns for commission rules, each tying a percentage to a salesperson, store,
 * scope and entity, with a priority and an active flag; nopCommerce invokes MapEntity through its
 * FluentMigrator tooling when building the table.
 */
using FluentMigrator.Builders.Create.Table;
using Nop.Data.Mapping.Builders;
using Nop.Plugin.Misc.SalesCommissions.Domain;

namespace Nop.Plugin.Misc.SalesCommissions.Data.Mapping.Builders;

/// <summary>
/// Represents the commission rule table builder.
/// </summary>
public class CommissionRuleBuilder : NopEntityBuilder<CommissionRule>
{
    /// <summary>
    /// Applies the table column rules.
    /// </summary>
    /// <param name="table">The create table expression builder.</param>
    public override void MapEntity(CreateTableExpressionBuilder table)
    {
        // Every column except Active and the two timestamps is explicitly required; Percent is
        // stored with four decimal places, so a rate of 12.5 is kept as 12.5000.
        table
            .WithColumn(nameof(CommissionRule.SalespersonId)).AsInt32().NotNullable()
            .WithColumn(nameof(CommissionRule.StoreId)).AsInt32().NotNullable()
            .WithColumn(nameof(CommissionRule.ScopeId)).AsInt32().NotNullable()
            .WithColumn(nameof(CommissionRule.EntityId)).AsInt32().NotNullable()
            .WithColumn(nameof(CommissionRule.Percent)).AsDecimal(18, 4).NotNullable()
            .WithColumn(nameof(CommissionRule.Priority)).AsInt32().NotNullable()
            .WithColumn(nameof(CommissionRule.Active)).AsBoolean()
            .WithColumn(nameof(CommissionRule.CreatedOnUtc)).AsDateTime2()
            .WithColumn(nameof(CommissionRule.UpdatedOnUtc)).AsDateTime2();
    }
}
