/*
 * Checks supplier validation, duplicate detection, change logs and the rules for returning goods
 * to a supplier. SupplierRules.Validate turns a draft of text fields into a cleaned Supplier or
 * per-field errors. FindMatches and DuplicateWarning compare a cleaned candidate with stored
 * suppliers, and DescribeNew and DescribeChanges build the log text. SupplierReturnRules.Validate
 * prices and numbers return lines or reports field and per-line errors; HasExpired and StatusText
 * read a stored return.
 */
using Pos.Core.Suppliers;
using Xunit;

namespace Pos.Tests.Core;

public class SupplierRulesTests
{
    /// <summary>
    /// The code comes from FormatCode, so id 1 gives "S-0001" as in the warning text.
    /// </summary>
    private static Supplier Stored(int id, string name, string? mobile = null, string? other = null, string? ntn = null) =>
        new() { Id = id, Code = SupplierRules.FormatCode(id), Name = name, Mobile = mobile, OtherPhone = other, Ntn = ntn, CreatedBy = "owner" };

    [Fact]
    public void Valid_supplier_is_cleaned_and_credit_days_read()
    {
        // Runs of spaces and the tab in the name collapse into single spaces, "030" reads as 30,
        // and the notes are trimmed at both ends but keep their inner newline.
        var (valid, errors) = SupplierRules.Validate(new SupplierDraft
        {
            Name = "  Star   Traders\t", Mobile = "+92-300-1234567", Ntn = "1234567-8", Terms = PaymentTerms.Credit, CreditDaysText = "030",
            Notes = "  Mondays\nonly  ",
        });

        Assert.Empty(errors);
        Assert.Equal(("Star Traders", "+92-300-1234567", 30, "Mondays\nonly"), (valid!.Name, valid.Mobile, valid.CreditDays, valid.Notes));
        Assert.Equal("Star Traders, mobile +92-300-1234567, Credit, 30 days", SupplierRules.DescribeNew(valid));
        // Without credit terms, an unreadable credit-days text is not an error and leaves
        // CreditDays null, while under credit terms "+5" is refused.
        Assert.Null(SupplierRules.Validate(new SupplierDraft { Name = "Cash Co", CreditDaysText = "abc" }).Valid!.CreditDays);
    }

    /// <summary>
    /// 0 and 366 credit days both fail, and a 21-character NTN is over the 20 limit. A phone with
    /// letters or too few digits fails, as does an email with no dot after the @ or with two @. An
    /// NTN with a space or only dashes also fails.
    /// </summary>
    [Theory]
    [InlineData(SupplierField.Name, " ", SupplierRules.NameRequired)]
    [InlineData(SupplierField.Mobile, "12-34", SupplierRules.PhoneInvalid)]
    [InlineData(SupplierField.Mobile, "0300 CALL ME", SupplierRules.PhoneInvalid)]
    [InlineData(SupplierField.Email, "orders@supplier", SupplierRules.EmailInvalid)]
    [InlineData(SupplierField.Email, "a@b@c.pk", SupplierRules.EmailInvalid)]
    [InlineData(SupplierField.Ntn, "12 34", SupplierRules.TaxIdInvalid)]
    [InlineData(SupplierField.Ntn, "---", SupplierRules.TaxIdInvalid)]
    [InlineData(SupplierField.Ntn, "123456789012345678901", "Use 20 characters or fewer")]
    [InlineData(SupplierField.CreditDays, "0", SupplierRules.CreditDaysInvalid)]
    [InlineData(SupplierField.CreditDays, "366", SupplierRules.CreditDaysInvalid)]
    [InlineData(SupplierField.CreditDays, "+5", SupplierRules.CreditDaysInvalid)]
    public void Field_errors(SupplierField field, string value, string message)
    {
        // Each case starts from this valid draft and changes a single field, so exactly one error
        // is expected.
        var draft = new SupplierDraft { Name = "Star Traders", Terms = PaymentTerms.Credit, CreditDaysText = "30" };
        draft = field switch
        {
            SupplierField.Name => draft with { Name = value },
            SupplierField.Mobile => draft with { Mobile = value },
            SupplierField.Email => draft with { Email = value },
            SupplierField.Ntn => draft with { Ntn = value },
            _ => draft with { CreditDaysText = value },
        };

        var (valid, errors) = SupplierRules.Validate(draft);
        Assert.Null(valid);
        Assert.Equal(KeyValuePair.Create(field, message), Assert.Single(errors));
    }

    [Fact]
    public void Duplicates_match_on_name_mobile_or_ntn_but_never_on_the_supplier_itself()
    {
        // The candidate goes through Validate, so it is cleaned the same way as a new supplier.
        var candidate = SupplierRules.Validate(new SupplierDraft { Name = "star traders pvt", Mobile = "0300 1234567", Ntn = "12345678" }).Valid!;
        // Supplier 1 matches on name despite case, hyphen and brackets. Supplier 2 matches through
        // its other phone in +92 form, and 3 through the NTN without its dash. Supplier 4 is the
        // candidate itself and 5 has a different number.
        Supplier[] existing =
        [
            Stored(1, "Star-Traders (Pvt.)"),
            Stored(2, "Other Co", other: "+92-300-1234567"),
            Stored(3, "Third Co", ntn: "1234567-8"),
            Stored(4, "Star Traders Pvt"),
            Stored(5, "Unrelated", mobile: "0300 7654321"),
        ];

        var matches = SupplierRules.FindMatches(candidate, existing, selfId: 4);

        // Matches come back by id, each with its reason.
        Assert.Equal([(1, "the same name"), (2, "the same mobile number"), (3, "the same NTN")], matches.Select(m => (m.Id, m.Reason)));
        // The warning names only the first match, with its code, and counts the rest.
        Assert.Equal("Star-Traders (Pvt.) (S-0001) has the same name (and 2 more). If this is a different supplier, save anyway.",
            SupplierRules.DuplicateWarning(matches));
    }

    [Fact]
    public void Changes_log_only_what_moved()
    {
        var before = Stored(4, "Star Traders");
        var after = SupplierRules.Validate(new SupplierDraft
        {
            Name = "Star Traders", Mobile = "0300 1234567", Terms = PaymentTerms.Credit, CreditDaysText = "45", Notes = "new",
        }).Valid!;

        // The unchanged name is left out and the empty old mobile shows as "—". The terms change
        // includes the new days, and notes are reported as changed without their text.
        Assert.Equal("Mobile: — → 0300 1234567; Payment: Cash → Credit, 45 days; Notes changed", SupplierRules.DescribeChanges(before, after));
    }

    // --- returns to the supplier -------------------------------------------------

    private static readonly ReturnLineDraft Crate = new() { ProductId = 7, Name = "Juice", QtyText = "1,000", ValueText = "82.50" };

    [Fact]
    public void Return_lines_are_priced_and_numbered_and_the_claim_is_their_sum()
    {
        // "1,000" reads as 1000, so the first line is 1,000 × 82.50 = 82,500. The second line's
        // value of 0 is accepted. Blank notes become null, and the reason defaults to Other.
        var draft = new ReturnDraft
        {
            SupplierId = 4, Notes = "  ", Lines = [Crate, Crate with { QtyText = "2", ValueText = "0", Reason = ReturnReason.Damaged }],
        };

        var (ret, errors) = SupplierReturnRules.Validate(draft, Stored(4, "Star Traders"), "owner", 1);

        Assert.True(errors.IsEmpty);
        Assert.Equal((82_500m, (string?)null, 4), (ret!.ClaimTotal, ret.Notes, ret.SupplierId));
        Assert.Equal([(1, 1000, ReturnReason.Other, 82_500m), (2, 2, ReturnReason.Damaged, 0m)],
            ret.Lines.Select(l => (l.LineNo, l.Qty, l.Reason, l.Amount)));
    }

    [Fact]
    public void Return_errors_name_the_field_and_the_line()
    {
        // The second line has both a zero quantity and an empty value.
        var draft = new ReturnDraft { SupplierId = 4, Lines = [Crate, Crate with { QtyText = "0", ValueText = "" }] };

        var (ret, errors) = SupplierReturnRules.Validate(draft, Stored(4, "Star Traders"), "owner", 1);
        Assert.Null(ret);
        // Errors are keyed by the line's zero-based position, so the second line is 1, unlike
        // LineNo, which starts at 1.
        Assert.Equal([1], errors.Lines.Keys);
        Assert.Equal(new Dictionary<ReturnLineField, string>
        {
            [ReturnLineField.Qty] = SupplierReturnRules.QtyInvalid,
            [ReturnLineField.Value] = SupplierReturnRules.ValueInvalid,
        }, errors.Lines[1]);

        var inactive = Stored(4, "Star Traders");
        inactive.IsActive = false;
        // An inactive supplier is refused even with a valid line.
        Assert.Equal(SupplierReturnRules.SupplierInactive, SupplierReturnRules.Validate(draft with { Lines = [Crate] }, inactive, "owner", 1).Errors.Fields[ReturnField.Supplier]);
        // An empty line list reports NoLines on the lines field.
        Assert.Equal(SupplierReturnRules.NoLines, SupplierReturnRules.Validate(draft with { Lines = [] }, inactive, "owner", 1).Errors.Fields[ReturnField.Lines]);
    }

    /// <summary>
    /// Expired counts whatever the date. NearExpiry counts only when the expiry is before today,
    /// not on it. Damaged without a date does not count.
    /// </summary>
    [Theory]
    [InlineData(ReturnReason.Damaged, null, false)]
    [InlineData(ReturnReason.Expired, null, true)]
    [InlineData(ReturnReason.NearExpiry, "2026-03-10", false)]
    [InlineData(ReturnReason.NearExpiry, "2026-03-09", true)]
    public void Expired_goods_are_those_marked_so_or_dated_before_today(ReturnReason reason, string? expiry, bool expired)
    {
        var ret = new SupplierReturn
        {
            CreatedBy = "owner",
            Lines = [new() { NameSnapshot = "Juice", Reason = reason, ExpiryDate = expiry is null ? null : DateOnly.Parse(expiry) }],
        };
        Assert.Equal(expired, SupplierReturnRules.HasExpired(ret, new DateOnly(2026, 3, 10)));
    }

    /// <summary>
    /// The text depends on both status and decision. A cancelled return with a decision reads
    /// "Reversed", and a rejected closed return adds its outcome.
    /// </summary>
    [Theory]
    [InlineData(SupplierReturnStatus.Held, SupplierDecision.Pending, null, "Set aside")]
    [InlineData(SupplierReturnStatus.HandedOver, SupplierDecision.Replacement, null, "Awaiting replacement")]
    [InlineData(SupplierReturnStatus.HandedOver, SupplierDecision.Pending, null, "With supplier")]
    [InlineData(SupplierReturnStatus.Cancelled, SupplierDecision.Credit, null, "Reversed")]
    [InlineData(SupplierReturnStatus.Cancelled, SupplierDecision.Pending, null, "Cancelled")]
    [InlineData(SupplierReturnStatus.Closed, SupplierDecision.Refund, null, "Refunded")]
    [InlineData(SupplierReturnStatus.Closed, SupplierDecision.Rejected, RejectedOutcome.BackOnSale, "Rejected · back on sale")]
    [InlineData(SupplierReturnStatus.Closed, SupplierDecision.Rejected, RejectedOutcome.WrittenOff, "Rejected · written off")]
    public void Status_text_follows_status_and_decision(SupplierReturnStatus status, SupplierDecision decision, RejectedOutcome? outcome, string expected) =>
        Assert.Equal(expected, SupplierReturnRules.StatusText(new SupplierReturn { CreatedBy = "owner", Status = status, Decision = decision, Outcome = outcome }));
}
