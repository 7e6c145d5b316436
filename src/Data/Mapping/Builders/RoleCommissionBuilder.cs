using FluentMigrator.Builders.Create.Table;
using Nop.Data.Mapping.Builders;
using Nop.Plugin.Misc.SalesCommissions.Domain;

namespace Nop.Plugin.Misc.SalesCommissions.Data.Mapping.Builders;

/// <summary>
/// Represents the role commission table builder.
/// </summary>
public class RoleCommissionBuilder : NopEntityBuilder<RoleCommission>
{
    /// <summary>
    /// Applies the table column rules.
    /// </summary>
    /// <param name="table">The create table expression builder.</param>
    public override void MapEntity(CreateTableExpressionBuilder table)
    {
        // Rates are keyed by customer role and store rather than by salesperson. Percent and
        // Priority are required; Active and the timestamps take the builder's default nullability.
        table
            .WithColumn(nameof(RoleCommission.CustomerRoleId)).AsInt32().NotNullable()
            .WithColumn(nameof(RoleCommission.StoreId)).AsInt32().NotNullable()
            .WithColumn(nameof(RoleCommission.Percent)).AsDecimal(18, 4).NotNullable()
            .WithColumn(nameof(RoleCommission.Priority)).AsInt32().NotNullable()
            .WithColumn(nameof(RoleCommission.Active)).AsBoolean()
            .WithColumn(nameof(RoleCommission.CreatedOnUtc)).AsDateTime2()
            .WithColumn(nameof(RoleCommission.UpdatedOnUtc)).AsDateTime2();
    }
}
