/*
 * Exercises the checkout rules: BillingRules.Validate turns typed discount, cash, credit and extra
 * payments into at most one message per field, Money.TryParseRupees reads whole rupees, QuickCash
 * suggests notes, and Bill merges scans into priced lines. Every validation case runs against a
 * 1,000 rupee total, so each expected message can be traced by taking the discount and other
 * payments off that figure.
 */
using Pos.Core.Billing;
using Pos.Core.Catalog;
using Pos.Core.Suppliers;
using Xunit;

namespace Pos.Tests.Core;

public class BillingTests
{
    /// <summary>
    /// Each row expects either no error or exactly one, keyed by field. Worked example: a discount
    /// of 100 leaves 900 to pay. JazzCash 500 leaves 400 for cash, so empty cash is 400 short.
    /// JazzCash 900 covers the bill exactly, and JazzCash 1000 overpays it. A credit of 1000
    /// settles the bill with no cash at all.
    /// </summary>
    [Theory]
    [InlineData("", "1000", null, 0, null, null)]
    [InlineData("100", "12,000", null, 0, null, null)]
    [InlineData("1100", "2000", null, 0, BillingField.Discount, BillingRules.DiscountTooHigh)]
    [InlineData("1x", "1000", null, 0, BillingField.Discount, BillingRules.DiscountInvalid)]
    [InlineData("100", "", null, 0, BillingField.Cash, BillingRules.CashMissing)]
    [InlineData("100", "800", null, 0, BillingField.Cash, "Cash is Rs 100 short of the total")]
    [InlineData("100", "8.5", null, 0, BillingField.Cash, BillingRules.CashInvalid)]
    [InlineData("100", "", "500", 0, BillingField.Cash, "Cash is Rs 400 short of the total")]
    [InlineData("100", "", "900", 0, null, null)]
    [InlineData("100", "", "1000", 0, BillingField.Payment, BillingRules.PaymentTooMuch)]
    [InlineData("", "", "0", 0, BillingField.Payment, BillingRules.PaymentInvalid)]
    [InlineData("", "", null, 1000, null, null)]
    public void Validate_checks_discount_then_payments_then_cash(string discount, string cash, string? jazzCash, int credit,
        BillingField? field, string? message)
    {
        // A null JazzCash text means no payment list is passed at all, which differs from a list
        // holding one entry.
        SalePaymentDraft[]? payments = jazzCash is null ? null : [new(PaymentMethod.JazzCash, jazzCash)];
        var errors = BillingRules.Validate(1000m, true, discount, cash, credit: credit, payments: payments);

        if (field is null) Assert.Empty(errors);
        else Assert.Equal(KeyValuePair.Create(field.Value, message!), Assert.Single(errors));
    }

    [Fact]
    public void Validate_refuses_an_empty_bill_a_switched_off_discount_and_a_long_reference()
    {
        // A zero total is refused with a single message, even though discount and cash are also
        // empty.
        Assert.Equal(BillingRules.BillEmpty, Assert.Single(BillingRules.Validate(0m, false, "", "")).Value);
        Assert.Equal(BillingRules.DiscountNotAllowed,
            BillingRules.Validate(1000m, true, "50", "950", discountAllowed: false)[BillingField.Discount]);
        // A 41-character reference on a bank payment is refused on the payment field.
        Assert.Equal(BillingRules.ReferenceTooLong, BillingRules.Validate(1000m, true, "", "",
            payments: [new(PaymentMethod.Bank, "1000", new string('R', 41))])[BillingField.Payment]);
    }

    /// <summary>
    /// The cap is 9,999,999. Ten million still comes back as its value but returns false.
    /// Negatives, decimals and blanks fail and leave 0.
    /// </summary>
    [Theory]
    [InlineData("12,000", true, 12000)]
    [InlineData("9,999,999", true, 9999999)]
    [InlineData("10000000", false, 10000000)]
    [InlineData("-5", false, 0)]
    [InlineData("1.5", false, 0)]
    [InlineData(" ", false, 0)]
    public void Rupees_are_whole_and_capped(string text, bool ok, int value)
    {
        Assert.Equal(ok, Money.TryParseRupees(text, out var parsed));
        Assert.Equal(value, parsed);
    }

    /// <summary>
    /// Suggestions are three note amounts strictly above the total, so a total of 500 skips 500
    /// itself. A zero total gets none, and so does a total near the rupee cap.
    /// </summary>
    [Theory]
    [InlineData(350, new[] { 400, 500, 1000 })]
    [InlineData(500, new[] { 600, 1000, 5000 })]
    [InlineData(9000, new[] { 9500, 10000, 20000 })]
    [InlineData(9_999_990, new int[0])]
    [InlineData(0, new int[0])]
    public void Quick_cash_offers_the_next_round_notes_above_the_bill(int total, int[] expected)
    {
        Assert.Equal(expected.Select(e => (decimal)e), QuickCash.Suggest(total));
    }

    [Fact]
    public void Quick_cash_exact_rounds_up_to_the_rupee() => Assert.Equal(120m, QuickCash.Exact(119.58m));

    [Fact]
    public void Bill_merges_repeat_scans_and_prices_packs_per_tablet()
    {
        var packs = PackSizes.Build(10, 3, 300m, null, null); // box of 3 strips of 10, Rs 100 a strip, Rs 10 a tablet
        var medicine = new ProductListItem(1, "Panadol", null, false, 1, null, ProductUnit.Pack, 10m, 500m, null, Packs: packs);
        var soap = new ProductListItem(2, "Soap", null, false, 1, null, ProductUnit.Piece, 120m, 2m, null);
        var bill = new Bill();

        // Adding a product already on the bill returns its existing line rather than a new one.
        // The subtotal of 560 is 200 for two strips plus 3 × 120 for the soaps.
        var line = bill.Add(medicine)!;
        Assert.Same(line, bill.Add(medicine));
        bill.Add(soap);
        bill.Add(soap);
        bill.Add(soap);

        Assert.Equal(2, bill.Lines.Count);
        Assert.Equal(20, line.Qty);                       // a scan adds one strip's tablets
        Assert.Equal(200m, line.Amount);
        Assert.Equal(560m, bill.Subtotal);
        Assert.Equal(4, bill.Items);                      // the pack line counts once
        Assert.True(bill.Lines[1].ExceedsStock);          // 3 soaps against 2 in stock

        Assert.False(bill.SetQuantity(line, 100_000));    // over the pack cap
        Assert.Null(bill.Add(medicine, 99_990));          // the merge would pass the cap
        Assert.Equal(20, line.Qty);
        Assert.False(bill.SetQuantity(new BillLine(soap), 2)); // a line from another bill
    }
}
