/*
 * Checks the return windows and refund pricing for a customer returning items from one bill.
 * Bill() builds a context for a bill of 1,000 less a 100 discount, sold by default at 10:00 Monday
 * local time. The pens line has an adjustable window and already-returned quantity; the bag line
 * allows returns on the same day only. Price() sends a request through ReturnRules.Price with a
 * fixed cashier, counter 2 and Now. The tests cover calendar-day windows, refusal texts, shared
 * versus full discount, capping at what is left to refund, and pinning a whole-bill return to what
 * was paid.
 */
using Pos.Core.Sales;
using Xunit;

namespace Pos.Tests.Core;

public class ReturnRulesTests
{
    private static readonly DateOnly Monday = new(2026, 3, 2);
    /// <summary>
    /// This is one local day after the default sale time, so the same-day bag is out of window
    /// unless soldUtc is moved.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 3, 3, 10, 0, 0, TimeSpan.FromHours(5)); // Tuesday, Pakistan time

    /// <summary>1,000 less 100 discount: three pens at 100 and a bag at 700, sold on Monday 10:00 PKT.</summary>
    private static ReturnContext Bill(RefundDiscountMode mode = RefundDiscountMode.Share, decimal refunded = 0m, int window = 7,
        decimal pensReturned = 0m, DateTime? soldUtc = null)
    {
        // 05:00 UTC is 10:00 at +5 on Monday.
        var sale = new Sale
        {
            Id = 9, BillNo = "01-000009", Cashier = "Ayesha", Subtotal = 1000m, Discount = 100m, Total = 900m,
            CreatedAtUtc = soldUtc ?? new DateTime(2026, 3, 2, 5, 0, 0, DateTimeKind.Utc),
        };
        // The window and refusal texts use the category names "Stationery" and "Bags"; the pens
        // line's window and already-returned quantity come from the parameters.
        ReturnableLine[] lines =
        [
            new(1, 11, "Pen", 100m, 3m, pensReturned, 300m, "Stationery", window),
            new(2, 12, "Bag", 700m, 1m, 0m, 700m, "Bags", ReturnWindows.SameDay),
        ];
        // refunded is the amount already refunded on this bill.
        return new ReturnContext(new SaleDetail(sale, "Counter 1"), lines, refunded, mode, []);
    }

    /// <summary>
    /// The padded reason lets tests check that it is stored trimmed.
    /// </summary>
    private static (NewReturn? Return, string? Problem) Price(ReturnContext context, params ReturnRequestLine[] lines) =>
        ReturnRules.Price(context, new ReturnRequest(9, lines, "  changed mind "), "Bilal", 2, Now);

    /// <summary>
    /// Age is counted in whole calendar days. A 7-day window allows age 6 but not 7, same-day
    /// allows only age 0, NoLimit allows 400, and NoReturns refuses even age 0.
    /// </summary>
    [Theory]
    [InlineData(ReturnWindows.NoLimit, 400, true)]
    [InlineData(ReturnWindows.NoReturns, 0, false)]
    [InlineData(ReturnWindows.SameDay, 0, true)]
    [InlineData(ReturnWindows.SameDay, 1, false)]
    [InlineData(7, 6, true)]
    [InlineData(7, 7, false)]
    [InlineData(7, 8, false)]
    public void Window_counts_calendar_days(int days, int age, bool allowed) =>
        Assert.Equal(allowed, ReturnWindows.Allows(days, Monday, Monday.AddDays(age)));

    /// <summary>
    /// The text names the category and, for timed windows, the bill's age in days.
    /// </summary>
    [Theory]
    [InlineData(ReturnWindows.NoReturns, 3, "Bags: no returns")]
    [InlineData(ReturnWindows.SameDay, 1, "Bags: returns on the same day only; this bill is 1 day old")]
    [InlineData(7, 8, "Bags: returns within 7 days; this bill is 8 days old")]
    public void Refusal_names_the_rule_and_the_age(int days, int age, string expected) =>
        Assert.Equal(expected, ReturnWindows.Refusal("Bags", days, Monday, Monday.AddDays(age)));

    [Fact]
    public void Share_mode_takes_off_the_discount_and_full_mode_does_not()
    {
        // In share mode one pen of 100 bears its 10% share (100 of 1,000) of the 100 discount, so
        // the refund is 90.
        var (shared, problem) = Price(Bill(), new ReturnRequestLine(1, 1m));
        Assert.Null(problem);
        Assert.Equal((90m, 90m, "changed mind", 1m), (shared!.Total, shared.Lines[0].UnitRefund, shared.Reason, shared.Items));
        Assert.Equal(("Bilal", 2, "01-000009"), (shared.Cashier, shared.CounterId, shared.BillNo));

        // Full mode ignores the discount and refunds the pen's 100.
        Assert.Equal(100m, Price(Bill(RefundDiscountMode.Full), new ReturnRequestLine(1, 1m)).Return!.Total);
    }

    [Fact]
    public void Refund_is_capped_at_what_is_left_and_the_lines_absorb_the_cut()
    {
        var tuesdayEarly = new DateTime(2026, 3, 2, 20, 0, 0, DateTimeKind.Utc); // 01:00 Tuesday PKT: the bag's same day
        // 850 of the 900 paid is already refunded, so only 50 is left. The 800 asked for in full
        // mode is cut to 50: the pen line keeps 50 and the bag line gets 0, and the bag is not
        // restocked.
        var (ret, _) = Price(Bill(RefundDiscountMode.Full, refunded: 850m, soldUtc: tuesdayEarly),
            new ReturnRequestLine(1, 1m), new ReturnRequestLine(2, 1m, Restock: false));

        Assert.Equal(50m, ret!.Total);
        Assert.Equal([50m, 0m], ret.Lines.Select(l => l.Amount));
        Assert.False(ret.Lines[1].Restock);
    }

    [Fact]
    public void Whole_bill_in_full_mode_is_pinned_to_what_was_paid()
    {
        // Three pens and the bag come to 1,000 in full mode but are pinned to the 900 paid. The
        // pens stay at 300, so the bag line absorbs the 100 cut and comes out at 600.
        var (ret, _) = Price(Bill(RefundDiscountMode.Full, soldUtc: new DateTime(2026, 3, 2, 20, 0, 0, DateTimeKind.Utc)),
            new ReturnRequestLine(1, 3m), new ReturnRequestLine(2, 1m));

        Assert.Equal(900m, ret!.Total);
        Assert.Equal([300m, 600m], ret.Lines.Select(l => l.Amount));
    }

    [Theory]
    [InlineData(1, 0, 0, ReturnRules.NothingChosen)]
    [InlineData(5, 1, 0, "An item isn't on this bill")]
    [InlineData(1, 1.5, 0, "Pen: return whole items")]
    [InlineData(1, 3, 1, "Pen: only 2 can be returned")]
    [InlineData(1, 1, 3, "Pen: all of it is already returned")]
    [InlineData(2, 1, 0, "Bags: returns on the same day only; this bill is 1 day old")]
    public void Refusals(long saleLineId, double qty, double alreadyReturned, string expected)
    {
        var (ret, problem) = Price(Bill(pensReturned: (decimal)alreadyReturned), new ReturnRequestLine(saleLineId, (decimal)qty));
        Assert.Null(ret);
        Assert.Equal(expected, problem);
    }

    [Fact]
    public void The_same_line_listed_twice_counts_once_against_what_is_left() =>
        Assert.Equal("Pen: only 1 can be returned", Price(Bill(), new ReturnRequestLine(1, 2m), new ReturnRequestLine(1, 2m)).Problem);

    [Fact]
    public void Reason_over_200_characters_and_a_past_window_are_refused()
    {
        // A 201-character reason is refused.
        var tooLong = ReturnRules.Price(Bill(), new ReturnRequest(9, [new(1, 1m)], new string('x', 201)), "Bilal", 2, Now);
        Assert.Equal(ReturnRules.ReasonTooLong, tooLong.Problem);

        // With the pens set to NoReturns, the refusal names the pens' category.
        Assert.Equal("Stationery: no returns", Price(Bill(window: ReturnWindows.NoReturns), new ReturnRequestLine(1, 1m)).Problem);
    }
}
