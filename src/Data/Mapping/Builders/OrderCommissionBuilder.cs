/*
 * Describes the table holding commission records per order and salesperson: the commissionable
 * base, the effective percentage, the resulting amount, and how much has been reversed and how
 * much of that reversal settled. A row can point at a payout through PayoutId, and the order
 * commission line table keys its per-item rows by an OrderCommissionId column.
 */
using FluentMigrator.Builders.Create.Table;
using Nop.Data.Mapping.Builders;
using Nop.Plugin.Misc.SalesCommissions.Domain;

namespace Nop.Plugin.Misc.SalesCommissions.Data.Mapping.Builders;

/// <summary>
/// Represents the order commission table builder.
/// </summary>
public class OrderCommissionBuilder : NopEntityBuilder<OrderCommission>
{
    /// <summary>
    /// Applies the table column rules.
    /// </summary>
    /// <param name="table">The create table expression builder.</param>
    public override void MapEntity(CreateTableExpressionBuilder table)
    {
        // PayoutId, AccruedOnUtc and Notes are the only nullable columns, so a row can be stored
        // before it has a payout, an accrual time or notes; all five money and percent columns
        // keep four decimal places.
        table
            .WithColumn(nameof(OrderCommission.OrderId)).AsInt32().NotNullable()
            .WithColumn(nameof(OrderCommission.StoreId)).AsInt32().NotNullable()
            .WithColumn(nameof(OrderCommission.SalespersonId)).AsInt32().NotNullable()
            .WithColumn(nameof(OrderCommission.CommissionableBase)).AsDecimal(18, 4).NotNullable()
            .WithColumn(nameof(OrderCommission.CommissionPercentEffective)).AsDecimal(18, 4).NotNullable()
            .WithColumn(nameof(OrderCommission.Amount)).AsDecimal(18, 4).NotNullable()
            .WithColumn(nameof(OrderCommission.ReversedAmount)).AsDecimal(18, 4).NotNullable()
            .WithColumn(nameof(OrderCommission.ReversedAmountSettled)).AsDecimal(18, 4).NotNullable()
            .WithColumn(nameof(OrderCommission.StatusId)).AsInt32().NotNullable()
            .WithColumn(nameof(OrderCommission.AttributionSourceId)).AsInt32().NotNullable()
            .WithColumn(nameof(OrderCommission.PayoutId)).AsInt32().Nullable()
            .WithColumn(nameof(OrderCommission.AccruedOnUtc)).AsDateTime2().Nullable()
            .WithColumn(nameof(OrderCommission.Notes)).AsString(1000).Nullable()
            .WithColumn(nameof(OrderCommission.CreatedOnUtc)).AsDateTime2()
            .WithColumn(nameof(OrderCommission.UpdatedOnUtc)).AsDateTime2();
    }
}
