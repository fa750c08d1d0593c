/*
 * Tests supplier goods receipts: GoodsReceiptRules.ValidateLine parses one line's quantity, pack
 * size, cost, bonus, rejects, expiry and batch into a receipt line or errors keyed by field.
 * Validate checks the header and every line before it builds the receipt. Dates are checked
 * against a fixed Today, so expiry and invoice-date results do not depend on the clock.
 */
using Pos.Core.Suppliers;
using Xunit;

namespace Pos.Tests.Core;

public class GoodsReceiptRulesTests
{
    private static readonly DateOnly Today = new(2026, 3, 10);
    /// <summary>
    /// Validate accepts this supplier, and its Id of 4 matches the drafts' SupplierId.
    /// </summary>
    private static readonly Supplier Star = new() { Id = 4, Code = "S-0004", Name = "Star Traders", CreatedBy = "owner" };

    /// <summary>3 packs of 12 at 41.50, 1 free, 2 rejected.</summary>
    private static readonly ReceiptLineDraft Line = new()
    {
        ProductId = 7, Name = "Panadol", QtyText = "3", PackSizeText = "12", CostText = "41.50", BonusText = "1", RejectedText = "2",
        SupplierItemCode = "  PN \t 500 ",
    };

    [Fact]
    public void Line_amount_is_per_pack_and_stock_counts_pieces_net_of_bonus_and_rejects()
    {
        // Cost is per pack, so the amount is 3 × 41.50 = 124.50. Stock counts pieces: 3 × 12 + 1 −
        // 2 = 35. The item code is trimmed, and inner runs of whitespace become one space. Cost
        // per piece is 41.50 / 12 = 3.458…, shown as 3.46.
        var (line, errors) = GoodsReceiptRules.ValidateLine(Line);

        Assert.Empty(errors);
        Assert.Equal((124.50m, 35, "PN 500"), (line!.Amount, line.StockQty, line.SupplierItemCode));
        Assert.Equal("3 × 12 + 1 free − 2 rejected", GoodsReceiptRules.QuantityText(line));
        Assert.Equal(3.46m, GoodsReceiptRules.CostPerPiece(41.50m, 12));
    }

    /// <summary>
    /// Each row has one bad field. In the last row, at most 2 × 12 + 1 = 25 pieces arrive, so 26
    /// rejected is too many.
    /// </summary>
    [Theory]
    [InlineData("0", "12", "41.50", "", "", ReceiptLineField.Qty, GoodsReceiptRules.QtyInvalid)]
    [InlineData("1.5", "12", "41.50", "", "", ReceiptLineField.Qty, GoodsReceiptRules.QtyInvalid)]
    [InlineData("3", "0", "41.50", "", "", ReceiptLineField.PackSize, GoodsReceiptRules.PackInvalid)]
    [InlineData("3", "10,001", "41.50", "", "", ReceiptLineField.PackSize, GoodsReceiptRules.PackInvalid)]
    [InlineData("3", "12", "", "", "", ReceiptLineField.Cost, GoodsReceiptRules.CostInvalid)]
    [InlineData("3", "12", "-1", "", "", ReceiptLineField.Cost, GoodsReceiptRules.CostInvalid)]
    [InlineData("3", "12", "41.50", "x", "", ReceiptLineField.Bonus, GoodsReceiptRules.BonusInvalid)]
    [InlineData("2", "12", "41.50", "1", "26", ReceiptLineField.Rejected, GoodsReceiptRules.RejectedTooMany)]
    public void Line_errors(string qty, string pack, string cost, string bonus, string rejected, ReceiptLineField field, string message)
    {
        var (line, errors) = GoodsReceiptRules.ValidateLine(Line with
        {
            QtyText = qty, PackSizeText = pack, CostText = cost, BonusText = bonus, RejectedText = rejected,
        });
        Assert.Null(line);
        Assert.Equal(KeyValuePair.Create(field, message), Assert.Single(errors));
    }

    [Fact]
    public void Free_stock_and_an_empty_pack_size_are_fine_but_pieces_are_capped()
    {
        // An empty pack size means one piece per pack. A zero cost gives a zero amount, with 3
        // pieces stocked.
        var (line, _) = GoodsReceiptRules.ValidateLine(Line with { PackSizeText = "", CostText = "0", BonusText = "", RejectedText = "" });
        Assert.Equal((1, 0m, 3), (line!.PackSize, line.Amount, line.StockQty));

        // 200 packs of 10,000 is 2,000,000 pieces, which is refused on the quantity field.
        var (none, errors) = GoodsReceiptRules.ValidateLine(Line with { QtyText = "200", PackSizeText = "10,000" });
        Assert.Null(none);
        Assert.StartsWith("Too many: 200", errors[ReceiptLineField.Qty]);
    }

    /// <summary>
    /// A month-only expiry means the last day of that month. So 02-2028 is 29 February in a leap
    /// year, and 01/2026 has already passed by 10 March 2026. The two-digit 28 reads as 2028.
    /// </summary>
    [Theory]
    [InlineData("", true, GoodsReceiptRules.ExpiryRequired, null)]
    [InlineData("", false, null, null)]
    [InlineData("31/02/2027", true, GoodsReceiptRules.ExpiryInvalid, null)]
    [InlineData("12/2101", true, GoodsReceiptRules.ExpiryInvalid, null)]
    [InlineData("01/2026", true, GoodsReceiptRules.ExpiryPassed, null)]
    [InlineData("02-2028", true, null, "2028-02-29")]
    [InlineData("03/28", true, null, "2028-03-31")]
    [InlineData("15.6.2027", true, null, "2027-06-15")]
    public void Tracked_lines_need_an_expiry_that_has_not_passed(string text, bool required, string? message, string? expiry)
    {
        // In every passing row the batch comes back trimmed.
        var (line, errors) = GoodsReceiptRules.ValidateLine(Line with { ExpiryText = text, BatchText = " B-12 " }, true, required, Today);

        Assert.Equal(message, errors.GetValueOrDefault(ReceiptLineField.Expiry));
        if (message is null) Assert.Equal((expiry is null ? (DateOnly?)null : DateOnly.Parse(expiry), "B-12"), (line!.ExpiryDate, line.BatchNo));
    }

    [Fact]
    public void Untracked_lines_ignore_expiry_and_batch()
    {
        // With the default call, even an unreadable expiry and a 50-character batch are dropped
        // rather than reported.
        var (line, errors) = GoodsReceiptRules.ValidateLine(Line with { ExpiryText = "soon", BatchText = new string('b', 50) });
        Assert.Empty(errors);
        Assert.Equal((null, null), (line!.ExpiryDate, line.BatchNo));
    }

    [Fact]
    public void Receipt_is_built_only_when_header_and_every_line_pass()
    {
        var draft = new ReceiptDraft
        {
            SupplierId = 4, InvoiceNo = " INV  77 ", InvoiceDateText = "09/03/2026", Lines = [Line, Line with { ProductId = 8, ExpiryText = "" }],
        };

        // The invoice number is trimmed with inner spaces collapsed. The total is 2 × 124.50 =
        // 249, and lines are numbered from 1 in draft order.
        var (receipt, errors) = GoodsReceiptRules.Validate(draft, Today, Star, "owner", 1);
        Assert.True(errors.IsEmpty);
        Assert.Equal(("INV 77", new DateOnly(2026, 3, 9), 249m, 4), (receipt!.InvoiceNo, receipt.InvoiceDate, receipt.Total, receipt.SupplierId));
        Assert.Equal([1, 2], receipt.Lines.Select(l => l.LineNo));

        // An invoice date one day after Today is in the future, and marking product 8 as tracked
        // makes the second line's empty expiry required. Line errors are keyed by zero-based
        // position, so the second line appears under key 1.
        var (none, bad) = GoodsReceiptRules.Validate(draft with { InvoiceDateText = "11/03/2026" }, Today, Star, "owner", 1, tracked: new HashSet<int> { 8 });
        Assert.Null(none);
        Assert.Equal(GoodsReceiptRules.DateFuture, bad.Fields[ReceiptField.InvoiceDate]);
        Assert.Equal([1], bad.Lines.Keys);
        Assert.Equal(GoodsReceiptRules.ExpiryRequired, bad.Lines[1][ReceiptLineField.Expiry]);
    }

    [Theory]
    [InlineData(false, true, 1, ReceiptField.Supplier, GoodsReceiptRules.SupplierRequired)]
    [InlineData(true, false, 1, ReceiptField.Supplier, GoodsReceiptRules.SupplierInactive)]
    [InlineData(true, true, 0, ReceiptField.Lines, GoodsReceiptRules.NoLines)]
    public void Header_errors(bool hasSupplier, bool active, int lines, ReceiptField field, string message)
    {
        // A missing supplier, an inactive one and an empty line list each produce only a header
        // error and no receipt.
        var supplier = hasSupplier ? new Supplier { Id = 4, Code = "S-0004", Name = "Star", CreatedBy = "owner", IsActive = active } : null;
        var draft = new ReceiptDraft { SupplierId = 4, Lines = [.. Enumerable.Repeat(Line, lines)] };

        var (receipt, errors) = GoodsReceiptRules.Validate(draft, Today, supplier, "owner", 1);
        Assert.Null(receipt);
        Assert.Equal(KeyValuePair.Create(field, message), Assert.Single(errors.Fields));
    }

    [Theory]
    [InlineData("14/11/2026", true)]
    [InlineData("2026-11-14", true)]
    [InlineData("14.11.26", true)]
    [InlineData("14/11/1999", false)]
    [InlineData("11/14/2026", false)]
    public void Dates_are_day_first_or_iso(string text, bool ok)
    {
        // Day-first and ISO forms both parse. 11/14/2026 fails because 14 is not a month, and a
        // 1999 date is refused.
        Assert.Equal(ok, GoodsReceiptRules.TryParseDate(text, out var date));
        if (ok) Assert.Equal(new DateOnly(2026, 11, 14), date);
    }
}
