/*
 * Lays out the table for per-item commission lines: each row links an order item and product to a
 * commission record and stores the line's base, the percentage applied, where that rate came from,
 * and the resulting commission.
 */
using FluentMigrator.Builders.Create.Table;
using Nop.Data.Mapping.Builders;
using Nop.Plugin.Misc.SalesCommissions.Domain;

namespace Nop.Plugin.Misc.SalesCommissions.Data.Mapping.Builders;

/// <summary>
/// Represents the order commission line table builder.
/// </summary>
public class OrderCommissionLineBuilder : NopEntityBuilder<OrderCommissionLine>
{
    /// <summary>
    /// Applies the table column rules.
    /// </summary>
    /// <param name="table">The create table expression builder.</param>
    public override void MapEntity(CreateTableExpressionBuilder table)
    {
        // All seven columns are required, and LineBase, PercentApplied and LineCommission keep
        // four decimal places.
        table
            .WithColumn(nameof(OrderCommissionLine.OrderCommissionId)).AsInt32().NotNullable()
            .WithColumn(nameof(OrderCommissionLine.OrderItemId)).AsInt32().NotNullable()
            .WithColumn(nameof(OrderCommissionLine.ProductId)).AsInt32().NotNullable()
            .WithColumn(nameof(OrderCommissionLine.LineBase)).AsDecimal(18, 4).NotNullable()
            .WithColumn(nameof(OrderCommissionLine.PercentApplied)).AsDecimal(18, 4).NotNullable()
            .WithColumn(nameof(OrderCommissionLine.RateSourceId)).AsInt32().NotNullable()
            .WithColumn(nameof(OrderCommissionLine.LineCommission)).AsDecimal(18, 4).NotNullable();
    }
}
