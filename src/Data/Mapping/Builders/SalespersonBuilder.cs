/*
 * Defines the table columns for the Salesperson entity. DisplayName and DefaultCommissionPercent
 * are the only columns marked nullable. The percent is stored as decimal(18, 4), which keeps four
 * decimal places, so 12.3456 is kept as entered. AffiliateId is not nullable, which matches the
 * validator's acceptance of 0. The record also carries a Deleted flag and UTC created and updated
 * timestamps.
 */
using System;
using FluentMigrator.Builders.Create.Table;
using Nop.Data.Mapping.Builders;
using Nop.Plugin.Misc.SalesCommissions.Domain;

namespace Nop.Plugin.Misc.SalesCommissions.Data.Mapping.Builders;

public class SalespersonBuilder : NopEntityBuilder<Salesperson>
{
    public override void MapEntity(CreateTableExpressionBuilder table)
    {
        table
            .WithColumn(nameof(Salesperson.CustomerId)).AsInt32().NotNullable()
            .WithColumn(nameof(Salesperson.DisplayName)).AsString(400).Nullable()
            .WithColumn(nameof(Salesperson.StoreId)).AsInt32().NotNullable()
            .WithColumn(nameof(Salesperson.DefaultCommissionPercent)).AsDecimal(18, 4).Nullable()
            .WithColumn(nameof(Salesperson.AffiliateId)).AsInt32().NotNullable()
            .WithColumn(nameof(Salesperson.IsDefaultForStore)).AsBoolean()
            .WithColumn(nameof(Salesperson.Active)).AsBoolean()
            .WithColumn(nameof(Salesperson.Deleted)).AsBoolean()
            .WithColumn(nameof(Salesperson.CreatedOnUtc)).AsDateTime2()
            .WithColumn(nameof(Salesperson.UpdatedOnUtc)).AsDateTime2();
    }
}
