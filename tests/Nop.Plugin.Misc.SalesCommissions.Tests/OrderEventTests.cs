using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Logging;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;
using Nop.Data;
using Nop.Plugin.Misc.SalesCommissions.Domain;
using Nop.Plugin.Misc.SalesCommissions.Services;
using Nop.Services.Events;

namespace Nop.Plugin.Misc.SalesCommissions.Tests;

/// <summary>
/// Orders placed, paid, completed, cancelled and refunded on the host's order pages, whose events reach the
/// plug-in's consumers; the ledger rows are read after each step.
/// </summary>
public class OrderEventTests
{
    private const string John = "john.smith@example.com";
    private const string Maria = "maria.garcia@example.com";

    // The standard order (OrderFlow.PlaceStandardOrderAsync) sold by John at his own 10 %: line bases 90 and 180
    // (see CommissionCalculationTests), commission 27, order total 342.

    [Fact]
    public async Task Placed_WithTheDefaultTrigger_RecordsAPendingRowForThePosSalesperson()
    {
        using var host = new TestHost();
        var john = await host.AddSalespersonAsync(John, 10m);

        var orderId = await OrderFlow.PlaceStandardOrderAsync(host, pos: host.CustomerId(John));

        var row = Assert.Single(await host.RowsAsync(orderId));
        Assert.Equal((john, CommissionStatus.Pending, AttributionSource.PosCashier), (row.SalespersonId, row.Status, row.AttributionSource));
        Assert.Equal((0m, 0m, (DateTime?)null), (row.Amount, row.CommissionableBase, row.AccruedOnUtc));
        Assert.Empty(await host.LinesAsync(row.Id));
    }

    [Fact]
    public async Task Placed_WithTriggerOnPlaced_AccruesAtOnce()
    {
        using var host = new TestHost();
        await host.AddSalespersonAsync(John, 10m);
        await host.ConfigureAsync(s => s.AccrualTrigger = AccrualTrigger.OnPlaced);

        var orderId = await OrderFlow.PlaceStandardOrderAsync(host, pos: host.CustomerId(John));

        var row = Assert.Single(await host.RowsAsync(orderId));
        Assert.Equal(CommissionStatus.Accrued, row.Status);
        Assert.Equal((270m, 27m, 10m), OrderFlow.Round(row.CommissionableBase, row.Amount, row.CommissionPercentEffective));
        Assert.NotNull(row.AccruedOnUtc);
        Assert.Equal(2, (await host.LinesAsync(row.Id)).Count);
    }

    [Fact]
    public async Task Paid_AccruesThePendingRow()
    {
        using var host = new TestHost();
        var john = await host.AddSalespersonAsync(John, 10m);
        var orderId = await OrderFlow.PlaceStandardOrderAsync(host, pos: host.CustomerId(John));

        await host.OrderActionAsync(orderId, "MarkPaid");

        var row = Assert.Single(await host.RowsAsync(orderId));
        Assert.Equal((john, CommissionStatus.Accrued, AttributionSource.PosCashier), (row.SalespersonId, row.Status, row.AttributionSource));
        Assert.Equal((270m, 27m, 10m), OrderFlow.Round(row.CommissionableBase, row.Amount, row.CommissionPercentEffective));
        Assert.NotNull(row.AccruedOnUtc);
        var lines = await host.LinesAsync(row.Id);
        await using var scope = host.Scope();
        var products = host.Get<IRepository<Nop.Core.Domain.Catalog.Product>>(scope).Table.ToDictionary(p => p.Id, p => p.Sku);
        var items = host.Get<IRepository<OrderItem>>(scope).Table.Where(i => i.OrderId == orderId).OrderBy(i => i.Id).ToList();
        Assert.Equal(new[] { ("MOUSE-01", 90m, 9m), ("BOOK-CS", 180m, 18m) },
            lines.Select(l => (products[l.ProductId], OrderFlow.Round(l.LineBase), OrderFlow.Round(l.LineCommission))));
        Assert.Equal(items.Select(i => (i.Id, i.ProductId)), lines.Select(l => (l.OrderItemId, l.ProductId)));
    }

    [Fact]
    public async Task Paid_WithTriggerOnCompleted_LeavesTheRowPendingUntilTheOrderIsComplete()
    {
        using var host = new TestHost();
        await host.AddSalespersonAsync(John, 10m);
        await host.ConfigureAsync(s => s.AccrualTrigger = AccrualTrigger.OnCompleted);
        var orderId = await OrderFlow.PlaceStandardOrderAsync(host, pos: host.CustomerId(John));

        await host.OrderActionAsync(orderId, "MarkPaid");
        Assert.Equal(CommissionStatus.Pending, Assert.Single(await host.RowsAsync(orderId)).Status);

        await host.OrderActionAsync(orderId, "Complete");

        var row = Assert.Single(await host.RowsAsync(orderId));
        Assert.Equal((CommissionStatus.Accrued, 27m), (row.Status, OrderFlow.Round(row.Amount)));
    }

    [Fact]
    public async Task Accrual_RaisedAgainForAnotherSalesperson_LeavesPaidOutAndPartlyReversedRowsAsTheyAre()
    {
        using var host = new TestHost();
        var john = await host.AddSalespersonAsync(John, 10m);
        var paidOut = await host.PaidOrderAsync(John, new() { ["MOUSE-01"] = 4 });
        await OrderFlow.PayOutAsync(host, john);
        var refunded = await host.PaidOrderAsync(John, new() { ["MOUSE-01"] = 2 });
        await host.OrderActionAsync(refunded, "Refund", 10m);

        // John leaves, Maria becomes the store default and the store now accrues on completion.
        await host.SubmitAsync("/Admin/Salesperson/Delete", new() { ["id"] = john.ToString() });
        await host.AddSalespersonAsync(Maria, 20m, isDefaultForStore: true);
        await host.ConfigureAsync(s => (s.AccrualTrigger, s.AutoAttributeStoreDefault) = (AccrualTrigger.OnCompleted, true));
        await host.OrderActionAsync(paidOut, "Complete");
        await host.OrderActionAsync(refunded, "Complete");

        var paidOutRow = Assert.Single(await host.RowsAsync(paidOut));
        Assert.Equal((john, CommissionStatus.PaidOut, 10m), (paidOutRow.SalespersonId, paidOutRow.Status, OrderFlow.Round(paidOutRow.Amount)));
        var refundedRow = Assert.Single(await host.RowsAsync(refunded));
        Assert.Equal((john, CommissionStatus.PartiallyReversed, 5m, 1m),
            (refundedRow.SalespersonId, refundedRow.Status, OrderFlow.Round(refundedRow.Amount), OrderFlow.Round(refundedRow.ReversedAmount)));
    }

    [Fact]
    public async Task StatusChanged_ToComplete_WithTheDefaultTrigger_ChangesNothing()
    {
        using var host = new TestHost();
        await host.AddSalespersonAsync(John, 10m);
        var orderId = await OrderFlow.PlaceStandardOrderAsync(host, pos: host.CustomerId(John));

        await host.OrderActionAsync(orderId, "Complete");

        Assert.Equal(CommissionStatus.Pending, Assert.Single(await host.RowsAsync(orderId)).Status);
    }

    [Fact]
    public async Task StatusChanged_ToCancelled_ReversesTheWholeAmountWithAnAuditNote()
    {
        using var host = new TestHost();
        await host.AddSalespersonAsync(John, 10m);
        var orderId = await OrderFlow.PlaceStandardOrderAsync(host, pos: host.CustomerId(John));
        await host.OrderActionAsync(orderId, "MarkPaid");

        await host.OrderActionAsync(orderId, "Cancel");

        var row = Assert.Single(await host.RowsAsync(orderId));
        Assert.Equal((CommissionStatus.Reversed, 27m, 27m), (row.Status, OrderFlow.Round(row.Amount), OrderFlow.Round(row.ReversedAmount)));
        Assert.Equal(new[] { "order cancelled: reversed to 100% of 27.00" }, OrderFlow.Notes(row));
        // The lines keep the accrual's breakdown.
        Assert.Equal(2, (await host.LinesAsync(row.Id)).Count);

        // Cancelling again changes nothing.
        await host.OrderActionAsync(orderId, "Cancel");
        Assert.Equal(row.Notes, Assert.Single(await host.RowsAsync(orderId)).Notes);
    }

    [Fact]
    public async Task StatusChanged_ToCancelled_WithReverseOnCancellationOff_KeepsTheAccrual()
    {
        using var host = new TestHost();
        await host.AddSalespersonAsync(John, 10m);
        await host.ConfigureAsync(s => s.ReverseOnCancellation = false);
        var orderId = await OrderFlow.PlaceStandardOrderAsync(host, pos: host.CustomerId(John));
        await host.OrderActionAsync(orderId, "MarkPaid");

        await host.OrderActionAsync(orderId, "Cancel");

        var row = Assert.Single(await host.RowsAsync(orderId));
        Assert.Equal((CommissionStatus.Accrued, 0m, null), (row.Status, row.ReversedAmount, row.Notes));
    }

    [Fact]
    public async Task Refunded_PartlyThenFully_ReversesToTheCumulativeRefundedRatio()
    {
        using var host = new TestHost();
        await host.AddSalespersonAsync(John, 10m);
        var orderId = await OrderFlow.PlaceStandardOrderAsync(host, pos: host.CustomerId(John));
        await host.OrderActionAsync(orderId, "MarkPaid");

        // 85.50 of 342 is 25 %: a quarter of 27.
        await host.OrderActionAsync(orderId, "Refund", 85.5m);
        var row = Assert.Single(await host.RowsAsync(orderId));
        Assert.Equal((CommissionStatus.PartiallyReversed, 6.75m), (row.Status, OrderFlow.Round(row.ReversedAmount)));

        // A second 85.50 brings the refunded total to 171, 50 %: only the new quarter is added.
        await host.OrderActionAsync(orderId, "Refund", 85.5m);
        row = Assert.Single(await host.RowsAsync(orderId));
        Assert.Equal((CommissionStatus.PartiallyReversed, 13.5m, 13.5m), (row.Status, OrderFlow.Round(row.ReversedAmount), OrderFlow.Round(row.NetAmount)));

        // The rest refunds the order fully.
        await host.OrderActionAsync(orderId, "Refund", 171m);
        row = Assert.Single(await host.RowsAsync(orderId));
        Assert.Equal((CommissionStatus.Reversed, 27m, 0m), (row.Status, OrderFlow.Round(row.ReversedAmount), OrderFlow.Round(row.NetAmount)));
        Assert.Equal(new[]
        {
            "refund of 85.50: reversed to 25% of 27.00",
            "refund of 85.50: reversed to 50% of 27.00",
            "refund of 171.00: reversed to 100% of 27.00"
        }, OrderFlow.Notes(row));
    }

    [Fact]
    public async Task Refunded_RepeatedNotification_ChangesNothing()
    {
        using var host = new TestHost();
        await host.AddSalespersonAsync(John, 10m);
        var orderId = await OrderFlow.PlaceStandardOrderAsync(host, pos: host.CustomerId(John));
        await host.OrderActionAsync(orderId, "MarkPaid");
        await host.OrderActionAsync(orderId, "Refund", 85.5m);
        var before = Assert.Single(await host.RowsAsync(orderId));

        // The host sends the same refund notification again, with the order as it is now.
        await using (var scope = host.Scope())
        {
            var order = await host.Get<IRepository<Order>>(scope).GetByIdAsync(orderId);
            await host.Get<IEventPublisher>(scope).PublishAsync(new OrderRefundedEvent(order, 85.5m));
        }

        var after = Assert.Single(await host.RowsAsync(orderId));
        Assert.Equal((CommissionStatus.PartiallyReversed, 6.75m), (after.Status, OrderFlow.Round(after.ReversedAmount)));
        Assert.Equal(before.Notes, after.Notes);
    }

    [Fact]
    public async Task Refunded_WithReverseOnRefundOff_KeepsTheAccrual()
    {
        using var host = new TestHost();
        await host.AddSalespersonAsync(John, 10m);
        await host.ConfigureAsync(s => s.ReverseOnRefund = false);
        var orderId = await OrderFlow.PlaceStandardOrderAsync(host, pos: host.CustomerId(John));
        await host.OrderActionAsync(orderId, "MarkPaid");

        await host.OrderActionAsync(orderId, "Refund", 342m);

        var row = Assert.Single(await host.RowsAsync(orderId));
        Assert.Equal((CommissionStatus.Accrued, 0m), (row.Status, row.ReversedAmount));
    }

    [Fact]
    public async Task Refunded_PartlyThenCancelled_ReversesTheRestOnCancellation()
    {
        using var host = new TestHost();
        await host.AddSalespersonAsync(John, 10m);
        var orderId = await OrderFlow.PlaceStandardOrderAsync(host, pos: host.CustomerId(John));
        await host.OrderActionAsync(orderId, "MarkPaid");
        await host.OrderActionAsync(orderId, "Refund", 85.5m);

        await host.OrderActionAsync(orderId, "Cancel");

        var row = Assert.Single(await host.RowsAsync(orderId));
        Assert.Equal((CommissionStatus.Reversed, 27m), (row.Status, OrderFlow.Round(row.ReversedAmount)));
        Assert.Equal("order cancelled: reversed to 100% of 27.00", OrderFlow.Notes(row).Last());
    }

    [Fact]
    public async Task Reversal_OfAPaidOutRow_KeepsItPaidOutAndLeavesAPendingAdjustment()
    {
        using var host = new TestHost();
        var john = await host.AddSalespersonAsync(John, 10m);
        var orderId = await OrderFlow.PlaceStandardOrderAsync(host, pos: host.CustomerId(John));
        await host.OrderActionAsync(orderId, "MarkPaid");
        await OrderFlow.PayOutAsync(host, john);

        await host.OrderActionAsync(orderId, "Refund", 85.5m);

        var row = Assert.Single(await host.RowsAsync(orderId));
        Assert.Equal((CommissionStatus.PaidOut, 6.75m, 0m), (row.Status, OrderFlow.Round(row.ReversedAmount), row.ReversedAmountSettled));
        Assert.Equal(6.75m, OrderFlow.Round((await OrderFlow.TotalsAsync(host, john)).PendingAdjustments));

        await host.OrderActionAsync(orderId, "Cancel");

        row = Assert.Single(await host.RowsAsync(orderId));
        Assert.Equal((CommissionStatus.PaidOut, 27m), (row.Status, OrderFlow.Round(row.ReversedAmount)));
        Assert.Equal(27m, OrderFlow.Round((await OrderFlow.TotalsAsync(host, john)).PendingAdjustments));
    }

    [Fact]
    public async Task Reversal_InASpanishStore_WritesTheAuditNoteInSpanish()
    {
        using var host = new TestHost();
        await host.AddSalespersonAsync(John, 10m);
        await using (var scope = host.Scope())
        {
            var spanish = host.Get<IRepository<Language>>(scope).Table.Single(l => l.UniqueSeoCode == "es");
            var stores = host.Get<IRepository<Store>>(scope);
            var store = stores.Table.Single();
            store.DefaultLanguageId = spanish.Id;
            await stores.UpdateAsync(store);
        }

        var orderId = await OrderFlow.PlaceStandardOrderAsync(host, pos: host.CustomerId(John));
        await host.OrderActionAsync(orderId, "MarkPaid");
        await host.OrderActionAsync(orderId, "Refund", 85.5m);
        await host.OrderActionAsync(orderId, "Cancel");

        var row = Assert.Single(await host.RowsAsync(orderId));
        Assert.Equal(new[]
        {
            "reembolso de 85,50: revertida al 25 % de 27,00",
            "pedido cancelado: revertida al 100 % de 27,00"
        }, OrderFlow.Notes(row));
    }

    [Fact]
    public async Task ConsumerFailure_IsLoggedAndNeverReachesTheOrder()
    {
        using var host = new TestHost();
        await host.AddSalespersonAsync(John, 10m);
        var pending = await OrderFlow.PlaceStandardOrderAsync(host, pos: host.CustomerId(John));
        var accrued = await OrderFlow.PlaceStandardOrderAsync(host, pos: host.CustomerId(John));
        await host.OrderActionAsync(accrued, "MarkPaid");
        // From here on the ledger refuses every write, so each consumer fails inside its work.
        await OrderFlow.ExecuteSqlAsync(host,
            "CREATE TRIGGER refuse_insert BEFORE INSERT ON SC_OrderCommission BEGIN SELECT RAISE(ABORT, 'ledger closed'); END;",
            "CREATE TRIGGER refuse_update BEFORE UPDATE ON SC_OrderCommission BEGIN SELECT RAISE(ABORT, 'ledger closed'); END;");

        var placed = await OrderFlow.PlaceStandardOrderAsync(host, pos: host.CustomerId(John));
        await host.OrderActionAsync(pending, "MarkPaid");
        await host.OrderActionAsync(accrued, "Refund", 85.5m);
        await host.OrderActionAsync(accrued, "Cancel");

        await using (var scope = host.Scope())
        {
            var orders = host.Get<IRepository<Order>>(scope);
            Assert.NotNull(await orders.GetByIdAsync(placed));
            Assert.Equal(Nop.Core.Domain.Payments.PaymentStatus.Paid, (await orders.GetByIdAsync(pending)).PaymentStatus);
            var refunded = await orders.GetByIdAsync(accrued);
            Assert.Equal((OrderStatus.Cancelled, Nop.Core.Domain.Payments.PaymentStatus.PartiallyRefunded, 85.5m),
                (refunded.OrderStatus, refunded.PaymentStatus, refunded.RefundedAmount));
            var errors = host.Get<IRepository<Log>>(scope).Table.Where(l => l.LogLevel == "Error").OrderBy(l => l.Id).ToList();
            Assert.Equal(new[]
            {
                $"SalesCommissions: attribution failed for order #{placed}; the order itself is unaffected.",
                $"SalesCommissions: accrual failed for order #{pending}; the order itself is unaffected.",
                $"SalesCommissions: reversal failed for refunded order #{accrued}; the refund itself is unaffected.",
                $"SalesCommissions: status-change handling failed for order #{accrued}; the order is unaffected."
            }, errors.Select(l => l.ShortMessage));
            Assert.All(errors, l => Assert.Contains("ledger closed", l.FullMessage));
        }

        Assert.Empty(await host.RowsAsync(placed));
        Assert.Equal(CommissionStatus.Pending, Assert.Single(await host.RowsAsync(pending)).Status);
        var untouched = Assert.Single(await host.RowsAsync(accrued));
        Assert.Equal((CommissionStatus.Accrued, 0m), (untouched.Status, untouched.ReversedAmount));
    }

    // Attribution, in the resolver's order.

    [Fact]
    public async Task Attribution_PosValueUnderTheConfiguredKey_PicksThatSalesperson()
    {
        using var host = new TestHost();
        var john = await host.AddSalespersonAsync(John, 10m);
        await host.ConfigureAsync(s => s.PosCustomValueKey = "Till.Seller");

        var orderId = await OrderFlow.PlaceStandardOrderAsync(host, pos: host.CustomerId(John));

        await using (var scope = host.Scope())
            Assert.Contains("<key>Till.Seller</key>", (await host.Get<IRepository<Order>>(scope).GetByIdAsync(orderId)).CustomValuesXml);
        var row = Assert.Single(await host.RowsAsync(orderId));
        Assert.Equal((john, AttributionSource.PosCashier), (row.SalespersonId, row.AttributionSource));
    }

    [Fact]
    public async Task Attribution_PosValueUnderAnotherKey_IsNotRead()
    {
        using var host = new TestHost();
        await host.AddSalespersonAsync(John, 10m);
        var orderId = await OrderFlow.PlaceStandardOrderAsync(host, pos: host.CustomerId(John));
        // The store now reads another key than the one the order was written with.
        await host.ConfigureAsync(s => s.PosCustomValueKey = "Till.Seller");
        await using (var scope = host.Scope())
        {
            var commissions = host.Get<IRepository<OrderCommission>>(scope);
            await commissions.DeleteAsync(commissions.Table.Where(c => c.OrderId == orderId).ToList());
        }

        await host.OrderActionAsync(orderId, "MarkPaid");

        Assert.Empty(await host.RowsAsync(orderId));
    }

    [Fact]
    public async Task Attribution_PosCustomerInACommissionedRole_IsRegisteredAsAnEarnerOnTheFly()
    {
        using var host = new TestHost();
        var staff = await host.GiveRoleAsync(Maria, "Sales staff");
        await host.AddRoleCommissionAsync(staff, 4m);
        await host.ConfigureAsync(s => s.AccrualTrigger = AccrualTrigger.OnPlaced);

        var orderId = await OrderFlow.PlaceStandardOrderAsync(host, pos: host.CustomerId(Maria));

        await using (var scope = host.Scope())
        {
            var earner = Assert.Single(host.Get<IRepository<Salesperson>>(scope).Table.ToList());
            Assert.Equal((host.CustomerId(Maria), "Maria Garcia", 0, (decimal?)null, true),
                (earner.CustomerId, earner.DisplayName, earner.StoreId, earner.DefaultCommissionPercent, earner.Active));
            var row = Assert.Single(await host.RowsAsync(orderId));
            Assert.Equal((earner.Id, AttributionSource.PosCashier, CommissionStatus.Accrued), (row.SalespersonId, row.AttributionSource, row.Status));
            // 4 % of the bases 90 and 180.
            Assert.Equal(10.8m, OrderFlow.Round(row.Amount));
            Assert.All(await host.LinesAsync(row.Id), l => Assert.Equal((4m, CommissionRateSource.Role), (l.PercentApplied, l.RateSource)));
        }

        // A second order finds the registered earner instead of registering again.
        await OrderFlow.PlaceStandardOrderAsync(host, pos: host.CustomerId(Maria));
        await using (var scope = host.Scope())
            Assert.Single(host.Get<IRepository<Salesperson>>(scope).Table.ToList());
    }

    [Fact]
    public async Task Attribution_PosCustomerInACommissionedRole_WhenTheTrialHasNoRoomLeft_IsRegisteredInactiveAndEarnsNothing()
    {
        using var host = new TestHost();
        await host.AddSalespersonAsync(John, 10m);
        await host.AddSalespersonAsync("wei.chen@example.com", 10m);
        var staff = await host.GiveRoleAsync(Maria, "Sales staff");
        await host.AddRoleCommissionAsync(staff, 4m);

        var orderId = await OrderFlow.PlaceStandardOrderAsync(host, pos: host.CustomerId(Maria));
        var again = await OrderFlow.PlaceStandardOrderAsync(host, pos: host.CustomerId(Maria));

        await using (var scope = host.Scope())
        {
            var earner = Assert.Single(host.Get<IRepository<Salesperson>>(scope).Table.Where(s => s.CustomerId == host.CustomerId(Maria)).ToList());
            Assert.False(earner.Active);
        }

        Assert.Empty(await host.RowsAsync(orderId));
        Assert.Empty(await host.RowsAsync(again));
    }

    [Fact]
    public async Task Attribution_PosCustomerWithoutARoleCommission_IsNotRegisteredAndTheNextSourceApplies()
    {
        using var host = new TestHost();
        var john = await host.AddSalespersonAsync(John, 10m, isDefaultForStore: true);
        await host.ConfigureAsync(s => s.AutoAttributeStoreDefault = true);

        var orderId = await OrderFlow.PlaceStandardOrderAsync(host, pos: host.CustomerId(Maria));

        await using (var scope = host.Scope())
            Assert.Equal(new[] { john }, host.Get<IRepository<Salesperson>>(scope).Table.Select(s => s.Id).ToArray());
        var row = Assert.Single(await host.RowsAsync(orderId));
        Assert.Equal((john, AttributionSource.StoreDefault), (row.SalespersonId, row.AttributionSource));
    }

    [Fact]
    public async Task Attribution_Affiliate_MapsToItsSalespersonOnlyWhenTheSettingIsOn()
    {
        using var host = new TestHost();
        var john = await host.AddSalespersonAsync(John, 10m, affiliateId: 1);

        var unmapped = await OrderFlow.PlaceStandardOrderAsync(host, affiliateId: 1);
        await host.ConfigureAsync(s => s.MapAffiliateToSalesperson = true);
        var mapped = await OrderFlow.PlaceStandardOrderAsync(host, affiliateId: 1);

        Assert.Empty(await host.RowsAsync(unmapped));
        var row = Assert.Single(await host.RowsAsync(mapped));
        Assert.Equal((john, AttributionSource.AffiliateMap), (row.SalespersonId, row.AttributionSource));
    }

    [Fact]
    public async Task Attribution_StoreDefault_AppliesOnlyWhenTheSettingIsOn()
    {
        using var host = new TestHost();
        var john = await host.AddSalespersonAsync(John, 10m, isDefaultForStore: true);

        var plain = await OrderFlow.PlaceStandardOrderAsync(host);
        await host.ConfigureAsync(s => s.AutoAttributeStoreDefault = true);
        var defaulted = await OrderFlow.PlaceStandardOrderAsync(host);

        Assert.Empty(await host.RowsAsync(plain));
        var row = Assert.Single(await host.RowsAsync(defaulted));
        Assert.Equal((john, AttributionSource.StoreDefault), (row.SalespersonId, row.AttributionSource));
    }

    [Fact]
    public async Task Attribution_PosValue_ComesBeforeTheAffiliateAndTheStoreDefault()
    {
        using var host = new TestHost();
        var john = await host.AddSalespersonAsync(John, 10m);
        await host.AddSalespersonAsync(Maria, 5m, affiliateId: 1, isDefaultForStore: true);
        await host.ConfigureAsync(s => (s.MapAffiliateToSalesperson, s.AutoAttributeStoreDefault) = (true, true));

        var orderId = await OrderFlow.PlaceStandardOrderAsync(host, affiliateId: 1, pos: host.CustomerId(John));

        var row = Assert.Single(await host.RowsAsync(orderId));
        Assert.Equal((john, AttributionSource.PosCashier), (row.SalespersonId, row.AttributionSource));
    }

    [Fact]
    public async Task Attribution_Affiliate_ComesBeforeTheStoreDefault()
    {
        using var host = new TestHost();
        var john = await host.AddSalespersonAsync(John, 10m, affiliateId: 1);
        await host.AddSalespersonAsync(Maria, 5m, isDefaultForStore: true);
        await host.ConfigureAsync(s => (s.MapAffiliateToSalesperson, s.AutoAttributeStoreDefault) = (true, true));

        var orderId = await OrderFlow.PlaceStandardOrderAsync(host, affiliateId: 1);

        var row = Assert.Single(await host.RowsAsync(orderId));
        Assert.Equal((john, AttributionSource.AffiliateMap), (row.SalespersonId, row.AttributionSource));
    }

    [Fact]
    public async Task Attribution_TheLiveLedgerRow_ComesFirstWhenTheTriggerFires()
    {
        using var host = new TestHost();
        var john = await host.AddSalespersonAsync(John, 10m, affiliateId: 1);
        await host.AddSalespersonAsync(Maria, 5m, isDefaultForStore: true);
        await host.ConfigureAsync(s => s.MapAffiliateToSalesperson = true);
        var orderId = await OrderFlow.PlaceStandardOrderAsync(host, affiliateId: 1);

        // Between placing and paying the store stops mapping affiliates and turns to its default salesperson.
        await host.ConfigureAsync(s => (s.MapAffiliateToSalesperson, s.AutoAttributeStoreDefault) = (false, true));
        await host.OrderActionAsync(orderId, "MarkPaid");

        var row = Assert.Single(await host.RowsAsync(orderId));
        Assert.Equal((john, AttributionSource.AffiliateMap, CommissionStatus.Accrued, 27m),
            (row.SalespersonId, row.AttributionSource, row.Status, OrderFlow.Round(row.Amount)));
    }

    [Fact]
    public async Task Attribution_WithNoSource_WritesNoRow()
    {
        using var host = new TestHost();
        await host.AddSalespersonAsync(John, 10m, affiliateId: 1, isDefaultForStore: true);

        var orderId = await OrderFlow.PlaceStandardOrderAsync(host);
        await host.OrderActionAsync(orderId, "MarkPaid");
        await host.OrderActionAsync(orderId, "Complete");

        Assert.Empty(await host.RowsAsync(orderId));
        await using var scope = host.Scope();
        Assert.DoesNotContain(host.Get<IRepository<Log>>(scope).Table.ToList(), l => l.LogLevel == "Error");
    }
}

/// <summary>
/// The standard order of the ledger tests, and the ledger's totals, notes and amounts as they read them.
/// </summary>
internal static class OrderFlow
{
    /// <summary>
    /// Places the standard order on the host's order page for Anna Novak: 4 × MOUSE-01 at 25 (100 excl. tax, cost
    /// 10 each) and 5 × BOOK-CS at 40 (200 excl. tax, cost 15 each), 20 % tax (lines 120 and 240 incl. tax),
    /// shipping 12 and an order discount of 30, so the order total is 360 + 12 − 30 = 342.
    /// </summary>
    public static Task<int> PlaceStandardOrderAsync(TestHost host, int affiliateId = 0, int pos = 0) =>
        host.PlaceOrderAsync("anna.novak@example.com", new Dictionary<string, int> { ["MOUSE-01"] = 4, ["BOOK-CS"] = 5 },
            shipping: 12m, discount: 30m, taxRate: 20m, affiliateId: affiliateId, posValue: pos > 0 ? pos.ToString() : null);

    /// <summary>
    /// Runs SQL statements on the host's database.
    /// </summary>
    public static async Task ExecuteSqlAsync(TestHost host, params string[] statements)
    {
        await using var connection = new Microsoft.Data.Sqlite.SqliteConnection(host.Services.GetRequiredService<NopDataSettings>().ConnectionString);
        await connection.OpenAsync();
        foreach (var statement in statements)
        {
            await using var command = connection.CreateCommand();
            command.CommandText = statement;
            await command.ExecuteNonQueryAsync();
        }
    }

    /// <summary>
    /// Settles the salesperson's commissions of the last day in a payout and marks it paid.
    /// </summary>
    public static async Task PayOutAsync(TestHost host, int salespersonId)
    {
        await using var scope = host.Scope();
        var payouts = host.Get<ICommissionPayoutService>(scope);
        var payout = await payouts.CreateDraftAsync(salespersonId, 0, DateTime.UtcNow.AddDays(-1), DateTime.UtcNow.AddDays(1), host.CustomerId("admin@example.com"));
        Assert.True(await payouts.MarkPaidAsync(payout, "wire 1"));
    }

    public static async Task<CommissionTotals> TotalsAsync(TestHost host, int salespersonId)
    {
        await using var scope = host.Scope();
        return await host.Get<IOrderCommissionService>(scope).GetTotalsAsync(salespersonId);
    }

    /// <summary>
    /// The audit notes of a row without their time stamps.
    /// </summary>
    public static string[] Notes(OrderCommission row) =>
        (row.Notes ?? string.Empty).Split('\n', StringSplitOptions.RemoveEmptyEntries)
        .Select(line => System.Text.RegularExpressions.Regex.Replace(line, @"^\d{4}-\d{2}-\d{2} \d{2}:\d{2}Z ", string.Empty)).ToArray();

    /// <summary>
    /// Amounts as the ledger's columns keep them, to four places.
    /// </summary>
    public static decimal Round(decimal value) => Math.Round(value, 4);

    public static (decimal, decimal, decimal) Round(decimal a, decimal b, decimal c) => (Round(a), Round(b), Round(c));
}
