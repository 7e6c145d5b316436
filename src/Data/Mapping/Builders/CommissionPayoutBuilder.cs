/*
 * Declares the database table layout for commission payout records, each tied to a salesperson and
 * store over a period. nopCommerce calls MapEntity when it creates the table through
 * FluentMigrator, and each chained WithColumn adds one column named after the matching entity
 * property.
 */
using FluentMigrator.Builders.Create.Table;
using Nop.Data.Mapping.Builders;
using Nop.Plugin.Misc.SalesCommissions.Domain;

namespace Nop.Plugin.Misc.SalesCommissions.Data.Mapping.Builders;

/// <summary>
/// Represents the payout table builder.
/// </summary>
public class CommissionPayoutBuilder : NopEntityBuilder<CommissionPayout>
{
    /// <summary>
    /// Applies the table column rules.
    /// </summary>
    /// <param name="table">The create table expression builder.</param>
    public override void MapEntity(CreateTableExpressionBuilder table)
    {
        // Reference and PaidOnUtc are the only columns marked nullable, so a payout row can exist
        // without a reference or payment time; the period bounds and CreatedOnUtc leave
        // nullability unstated, and TotalAmount keeps four decimal places.
        table
            .WithColumn(nameof(CommissionPayout.SalespersonId)).AsInt32().NotNullable()
            .WithColumn(nameof(CommissionPayout.StoreId)).AsInt32().NotNullable()
            .WithColumn(nameof(CommissionPayout.PeriodStartUtc)).AsDateTime2()
            .WithColumn(nameof(CommissionPayout.PeriodEndUtc)).AsDateTime2()
            .WithColumn(nameof(CommissionPayout.TotalAmount)).AsDecimal(18, 4).NotNullable()
            .WithColumn(nameof(CommissionPayout.StatusId)).AsInt32().NotNullable()
            .WithColumn(nameof(CommissionPayout.Reference)).AsString(400).Nullable()
            .WithColumn(nameof(CommissionPayout.PaidOnUtc)).AsDateTime2().Nullable()
            .WithColumn(nameof(CommissionPayout.CreatedByCustomerId)).AsInt32().NotNullable()
            .WithColumn(nameof(CommissionPayout.CreatedOnUtc)).AsDateTime2();
    }
}
