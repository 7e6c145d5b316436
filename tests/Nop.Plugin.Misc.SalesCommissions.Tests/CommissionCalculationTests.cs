/*
 * Tests how commissions accrue on the standard order, including each basis, the shipping and
 * discount switches, and the order in which rate tiers win. Each test builds its own TestHost,
 * adds salespeople, roles and rules, and sets the accrual trigger to placement. It then places the
 * order with a seller's customer id as the POS value and reads back the single commission row and
 * its lines. Values are passed through OrderFlow.Round before they are compared, so the exact
 * expected decimals can be used.
 */
using Nop.Plugin.Misc.SalesCommissions.Domain;

namespace Nop.Plugin.Misc.SalesCommissions.Tests;

/// <summary>
/// The amounts accrued for the standard order (OrderFlow.PlaceStandardOrderAsync), worked out by hand:
/// <code>
///                     MOUSE-01 × 4   BOOK-CS × 5   order
/// excl. tax                100           200          300
/// incl. tax (20 %)         120           240          360
/// cost × quantity           40            75
/// share of excl. tax       1/3           2/3
/// discount 30 pro rata      10            20           30
/// shipping 12 pro rata       4             8           12
/// order total                                   360 + 12 − 30 = 342
/// </code>
/// Orders accrue at placement here, sold through the POS value by John (own rate 10 %) or Maria (no own rate).
/// </summary>
public class CommissionCalculationTests
{
    private const string John = "john.smith@example.com";
    private const string Maria = "maria.garcia@example.com";

    /// <summary>
    /// Requires exactly one row for the order, in Accrued status, and returns it with its lines;
    /// the seller is named by email and looked up as a customer id for the POS value.
    /// </summary>
    private static async Task<(OrderCommission Row, IList<OrderCommissionLine> Lines)> AccrueStandardOrderAsync(TestHost host, string seller,
        Action<SalesCommissionsSettings> change = null)
    {
        await host.ConfigureAsync(s =>
        {
            // The trigger is set before the caller's change runs, so a change could still replace
            // it.
            s.AccrualTrigger = AccrualTrigger.OnPlaced;
            change?.Invoke(s);
        });
        var orderId = await OrderFlow.PlaceStandardOrderAsync(host, pos: host.CustomerId(seller));
        var row = Assert.Single(await host.RowsAsync(orderId));
        Assert.Equal(CommissionStatus.Accrued, row.Status);
        return (row, await host.LinesAsync(row.Id));
    }

    /// <summary>
    /// Keeps the lines in their stored order, so expected arrays list MOUSE-01 before BOOK-CS; each
    /// test's assertion then compares the tuples element by element.
    /// </summary>
    private static (decimal Base, decimal Percent, CommissionRateSource Source, decimal Commission)[] Breakdown(IList<OrderCommissionLine> lines) =>
        lines.Select(l => (OrderFlow.Round(l.LineBase), OrderFlow.Round(l.PercentApplied), l.RateSource, OrderFlow.Round(l.LineCommission))).ToArray();

    /// <summary>
    /// John's own 10 % rate applies to both lines, so each line's commission is its base divided by
    /// 10. The row holds their sum; for Margin, 50 + 105 gives a base of 155 and an amount of 15.5.
    /// </summary>
    private static async Task AssertBasisAsync(CommissionBasis basis, decimal mouseBase, decimal bookBase, Action<SalesCommissionsSettings> change = null)
    {
        using var host = new TestHost();
        await host.AddSalespersonAsync(John, 10m);

        var (row, lines) = await AccrueStandardOrderAsync(host, John, s =>
        {
            s.CommissionBasis = basis;
            change?.Invoke(s);
        });

        Assert.Equal(new[]
        {
            (mouseBase, 10m, CommissionRateSource.Salesperson, mouseBase / 10),
            (bookBase, 10m, CommissionRateSource.Salesperson, bookBase / 10)
        }, Breakdown(lines));
        // The effective percent is the amount over the base, so with one rate on every line it
        // equals that rate.
        Assert.Equal((mouseBase + bookBase, (mouseBase + bookBase) / 10, 10m), OrderFlow.Round(row.CommissionableBase, row.Amount, row.CommissionPercentEffective));
    }

    // Each basis with the default switches: the order discount deducted pro rata, shipping left out.

    [Fact]
    public Task Basis_LineSubtotalExclTax_TakesTheLinesExclTaxLessTheirDiscountShare() =>
        // 100 − 10 and 200 − 20.
        AssertBasisAsync(CommissionBasis.LineSubtotalExclTax, 90m, 180m);

    [Fact]
    public Task Basis_LineSubtotalInclTax_TakesTheLinesInclTaxLessTheirDiscountShare() =>
        // 120 − 10 and 240 − 20.
        AssertBasisAsync(CommissionBasis.LineSubtotalInclTax, 110m, 220m);

    [Fact]
    public Task Basis_OrderTotal_SplitsTheOrderTotalByLineValue() =>
        // 342 × 1/3 and 342 × 2/3; the total already holds the discount and shipping.
        AssertBasisAsync(CommissionBasis.OrderTotal, 114m, 228m);

    /// <summary>
    /// Turning shipping on and discount deduction off changes nothing here; the bases stay at 114
    /// and 228, as with the defaults.
    /// </summary>
    [Fact]
    public Task Basis_OrderTotal_IgnoresTheShippingAndDiscountSwitches() =>
        AssertBasisAsync(CommissionBasis.OrderTotal, 114m, 228m, s => (s.IncludeShippingInBase, s.DeductOrderLevelDiscountProportionally) = (true, false));

    [Fact]
    public Task Basis_Margin_TakesPriceLessCostTimesQuantityLessTheDiscountShare() =>
        // (100 − 4 × 10) − 10 and (200 − 5 × 15) − 20.
        AssertBasisAsync(CommissionBasis.Margin, 50m, 105m);

    // Shipping and discount.

    [Fact]
    public Task ShippingIn_DiscountNotDeducted_AddsTheShippingShares() =>
        // 100 + 4 and 200 + 8.
        AssertBasisAsync(CommissionBasis.LineSubtotalExclTax, 104m, 208m, s => (s.IncludeShippingInBase, s.DeductOrderLevelDiscountProportionally) = (true, false));

    /// <summary>
    /// Shipping is left out by default and the discount is no longer deducted, so the bases are the
    /// plain excl.-tax values.
    /// </summary>
    [Fact]
    public Task ShippingOut_DiscountNotDeducted_TakesTheLinesAsTheyAre() =>
        AssertBasisAsync(CommissionBasis.LineSubtotalExclTax, 100m, 200m, s => s.DeductOrderLevelDiscountProportionally = false);

    // The rate tiers: a rule, then the salesperson's own rate, then the role rate, then none.

    [Fact]
    public async Task Rate_AProductRule_ComesBeforeTheOwnRate()
    {
        using var host = new TestHost();
        await host.AddSalespersonAsync(John, 10m);
        // A SKU rule added without a salesperson applies to any seller, so BOOK-CS takes 15 %
        // while MOUSE-01 falls back to John's own rate.
        await host.AddRuleAsync(15m, sku: "BOOK-CS");

        var (row, lines) = await AccrueStandardOrderAsync(host, John);

        Assert.Equal(new[]
        {
            (90m, 10m, CommissionRateSource.Salesperson, 9m),
            (180m, 15m, CommissionRateSource.Rule, 27m)
        }, Breakdown(lines));
        // 36 of 270 is 13.3333 %.
        Assert.Equal((270m, 36m, 13.3333m), OrderFlow.Round(row.CommissionableBase, row.Amount, row.CommissionPercentEffective));
    }

    [Fact]
    public async Task Rate_ACategoryRule_ComesBeforeTheRoleRate_WhichComesBeforeNone()
    {
        using var host = new TestHost();
        var staff = await host.GiveRoleAsync(Maria, "Sales staff");
        // A null rate gives Maria no own rate, so lines that no rule matches fall through to the
        // role rate.
        var maria = await host.AddSalespersonAsync(Maria, null);
        await host.AddRoleCommissionAsync(staff, 4m);
        // Books is category 2; the rule is Maria's own.
        await host.AddRuleAsync(7m, categoryId: 2, salespersonId: maria);

        var (row, lines) = await AccrueStandardOrderAsync(host, Maria);

        Assert.Equal(new[]
        {
            (90m, 4m, CommissionRateSource.Role, 3.6m),
            (180m, 7m, CommissionRateSource.Rule, 12.6m)
        }, Breakdown(lines));
        // 3.6 + 12.6 = 16.2, and 16.2 out of 270 is 6 %.
        Assert.Equal((270m, 16.2m, 6m), OrderFlow.Round(row.CommissionableBase, row.Amount, row.CommissionPercentEffective));
    }

    [Fact]
    public async Task Rate_OwnRate_ComesBeforeTheRoleRate()
    {
        using var host = new TestHost();
        var staff = await host.GiveRoleAsync(Maria, "Sales staff");
        await host.AddSalespersonAsync(Maria, 6m);
        await host.AddRoleCommissionAsync(staff, 4m);

        // 6 % of 90 and of 180 gives 5.4 + 10.8 = 16.2, although the role offers 4 %.
        var (row, lines) = await AccrueStandardOrderAsync(host, Maria);

        Assert.All(lines, l => Assert.Equal((6m, CommissionRateSource.Salesperson), (l.PercentApplied, l.RateSource)));
        Assert.Equal(16.2m, OrderFlow.Round(row.Amount));
    }

    [Fact]
    public async Task Rate_NoRuleNoOwnRateNoRole_RecordsEachLineAtZero()
    {
        using var host = new TestHost();
        // Maria has no own rate and no role, and the only rule is scoped to John.
        await host.AddSalespersonAsync(Maria, null);
        // A rule for another salesperson does not apply.
        var john = await host.AddSalespersonAsync(John, 10m);
        await host.AddRuleAsync(15m, sku: "BOOK-CS", salespersonId: john);

        var (row, lines) = await AccrueStandardOrderAsync(host, Maria);

        Assert.Equal(new[]
        {
            (90m, 0m, CommissionRateSource.None, 0m),
            (180m, 0m, CommissionRateSource.None, 0m)
        }, Breakdown(lines));
        // The row and its lines are still recorded, with the base kept and the amounts at zero.
        Assert.Equal((270m, 0m, 0m), OrderFlow.Round(row.CommissionableBase, row.Amount, row.CommissionPercentEffective));
    }

    [Fact]
    public async Task Rate_AmongMatchingRules_PriorityThenProductOverCategoryThenOwnOverGlobal()
    {
        using var host = new TestHost();
        var john = await host.AddSalespersonAsync(John, 10m);
        // MOUSE-01 (Computers, category 1): a category rule of higher priority beats the product rule.
        await host.AddRuleAsync(11m, sku: "MOUSE-01");
        // Priority is checked before the rule kind: the 12 % category rule with priority 1 beats
        // the 11 % product rule added without one, giving 90 × 12 % = 10.8.
        await host.AddRuleAsync(12m, categoryId: 1, priority: 1);
        // BOOK-CS (Books, category 2), all at one priority: the product rules beat the category rule, and John's own
        // product rule beats the global one although its percent is lower.
        await host.AddRuleAsync(20m, categoryId: 2);
        await host.AddRuleAsync(15m, sku: "BOOK-CS");
        // Among the three BOOK-CS candidates, only this one is both a product rule and John's own,
        // so 14 % wins: 180 × 14 % = 25.2.
        await host.AddRuleAsync(14m, sku: "BOOK-CS", salespersonId: john);

        var (_, lines) = await AccrueStandardOrderAsync(host, John);

        Assert.Equal(new[]
        {
            (90m, 12m, CommissionRateSource.Rule, 10.8m),
            (180m, 14m, CommissionRateSource.Rule, 25.2m)
        }, Breakdown(lines));
    }

    [Fact]
    public async Task Rate_AmongTheSellersRoles_TheRoleCommissionOfHigherPriorityWins()
    {
        using var host = new TestHost();
        var staff = await host.GiveRoleAsync(Maria, "Sales staff");
        var seniors = await host.GiveRoleAsync(Maria, "Senior staff");
        await host.AddSalespersonAsync(Maria, null);
        await host.AddRoleCommissionAsync(staff, 4m);
        // The role with priority 5 wins over the one added without a priority, even though its
        // percent is lower: 270 × 3 % = 8.1.
        await host.AddRoleCommissionAsync(seniors, 3m, priority: 5);

        var (row, lines) = await AccrueStandardOrderAsync(host, Maria);

        Assert.All(lines, l => Assert.Equal((3m, CommissionRateSource.Role), (l.PercentApplied, l.RateSource)));
        Assert.Equal(8.1m, OrderFlow.Round(row.Amount));
    }

    [Fact]
    public async Task Margin_ADiscountShareAboveALinesMargin_ClampsThatLineAtZero()
    {
        using var host = new TestHost();
        await host.AddSalespersonAsync(John, 10m);
        // Margin basis with the default pro-rata discount deduction.
        await host.ConfigureAsync(s => (s.AccrualTrigger, s.CommissionBasis) = (AccrualTrigger.OnPlaced, CommissionBasis.Margin));

        // LAPTOP-14 1200 (cost 900, margin 300) and MOUSE-01 25 (cost 10, margin 15); the discount of 490 is shared
        // 480 and 10, which leaves 0 (not −180) and 5.
        var orderId = await host.PlaceOrderAsync("anna.novak@example.com", new Dictionary<string, int> { ["LAPTOP-14"] = 1, ["MOUSE-01"] = 1 }, discount: 490m,
            posValue: host.CustomerId(John).ToString());

        var row = Assert.Single(await host.RowsAsync(orderId));
        Assert.Equal(new[]
        {
            (0m, 10m, CommissionRateSource.Salesperson, 0m),
            (5m, 10m, CommissionRateSource.Salesperson, 0.5m)
        }, Breakdown(await host.LinesAsync(row.Id)));
        // The row base is the sum of the clamped lines, 0 + 5 = 5, rather than the unclamped 300 +
        // 15 − 490 = −175.
        Assert.Equal((5m, 0.5m), (OrderFlow.Round(row.CommissionableBase), OrderFlow.Round(row.Amount)));
    }
}
