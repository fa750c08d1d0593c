/*
 * Checks supplier ledger figures on a small ledger of two bills and a payment, with and without a
 * reversal of that payment. Unpaid applies payments to bills by oldest due date. Account reports
 * balance, overdue amount, oldest open due date and last payment as of a given day. DueDate
 * applies credit days. Statement turns ledger lines into a period view with brought-forward and
 * running balance, which Csv and PrintText render, and Text describes a line. ValidatePayment is
 * checked for each field error and for how valid input is parsed and cleaned.
 */
using Pos.Core.Suppliers;
using Xunit;

namespace Pos.Tests.Core;

public class SupplierLedgerRulesTests
{
    /// <summary>
    /// These credit terms of 30 days drive DueDate and the "Credit, 30 days" terms text.
    /// </summary>
    private static readonly Supplier Star = new() { Id = 4, Code = "S-0004", Name = "Star Traders", CreatedBy = "owner", Terms = PaymentTerms.Credit, CreditDays = 30 };

    /// <summary>
    /// Payments get a bank method and the reference "CHQ-1"; other kinds leave both null. Callers
    /// pass payments as negative amounts and bills and reversals as positive.
    /// </summary>
    private static SupplierLedgerEntry Entry(long id, LedgerKind kind, decimal amount, int month, int day, DateOnly? due = null, long? reverses = null) => new()
    {
        Id = id, Kind = kind, Amount = amount, EntryDate = new DateOnly(2026, month, day), DueDate = due, ReversesEntryId = reverses,
        Method = kind == LedgerKind.Payment ? PaymentMethod.Bank : null, Reference = kind == LedgerKind.Payment ? "CHQ-1" : null, CreatedBy = "owner",
    };

    /// <summary>Bills of 1,000 due 1 March and 500 due 10 March; a payment of 1,200 on 5 March.</summary>
    private static readonly SupplierLedgerEntry[] Ledger =
    [
        Entry(1, LedgerKind.Bill, 1000m, 2, 1, new DateOnly(2026, 3, 1)),
        Entry(2, LedgerKind.Bill, 500m, 2, 8, new DateOnly(2026, 3, 10)),
        Entry(3, LedgerKind.Payment, -1200m, 3, 5),
    ];

    /// <summary>
    /// This entry points at the payment (entry 3) and adds back its 1,200.
    /// </summary>
    private static readonly SupplierLedgerEntry PaymentReversed = Entry(4, LedgerKind.Reversal, 1200m, 3, 6, reverses: 3);

    [Fact]
    public void Payments_settle_bills_oldest_due_first()
    {
        // The 1,200 payment clears bill 1 (1,000) first and leaves 300 of bill 2. With the
        // reversal the payment no longer counts, and both bills are fully unpaid.
        Assert.Equal([(1L, 0m), (2L, 300m)], SupplierLedgerRules.Unpaid(Ledger).Select(u => (u.Entry.Id, u.Unpaid)));
        Assert.Equal([(1L, 1000m), (2L, 500m)], SupplierLedgerRules.Unpaid([.. Ledger, PaymentReversed]).Select(u => (u.Entry.Id, u.Unpaid)));
    }

    [Theory]
    [InlineData(9, false, 300, 0, 10, 5)]    // the open bill isn't due yet
    [InlineData(15, false, 300, 300, 10, 5)]
    [InlineData(15, true, 1500, 1500, 1, null)] // a reversed payment counts neither as paid nor as the last payment
    public void Account_shows_balance_overdue_oldest_due_and_last_payment(int today, bool reversed, int balance, int overdue, int oldestDay, int? lastPaymentDay)
    {
        SupplierLedgerEntry[] entries = reversed ? [.. Ledger, PaymentReversed] : Ledger;
        // At day 9, bill 2 is due on the 10th, so 300 is owed but nothing is overdue. At day 15
        // the same 300 is overdue. With the reversal, 1,500 is owed and overdue, the oldest due is
        // the 1st, and there is no last payment.
        var account = SupplierLedgerRules.Account(Star, entries, new DateOnly(2026, 3, today));

        // Amounts are cast to int to compare with the InlineData values.
        Assert.Equal((balance, overdue, new DateOnly(2026, 3, oldestDay)), ((int)account.Balance, (int)account.Overdue, account.OldestDue!.Value));
        Assert.Equal(lastPaymentDay is { } d ? new DateOnly(2026, 3, d) : null, account.LastPayment);
        Assert.Equal("Credit, 30 days", account.TermsText);
    }

    [Fact]
    public void Due_date_adds_credit_days_only_on_credit_terms()
    {
        var invoice = new DateOnly(2026, 3, 1);
        // Credit terms add 30 days, so day 1 becomes day 31.
        Assert.Equal(new DateOnly(2026, 3, 31), SupplierLedgerRules.DueDate(invoice, Star));
        // This supplier keeps default terms, so the invoice date stands even though CreditDays is
        // 30.
        Assert.Equal(invoice, SupplierLedgerRules.DueDate(invoice, new Supplier { Code = "S-0005", Name = "Cash Co", CreatedBy = "owner", CreditDays = 30 }));
    }

    [Fact]
    public void Statement_brings_forward_earlier_entries_and_keeps_a_running_balance()
    {
        // The lines are out of date order. The reversal line carries LedgerKind.Payment as the
        // kind it reverses, which Text renders as "Reversed: payment".
        LedgerLine[] lines =
        [
            new(Ledger[2], null, null, null, null, false),
            new(Ledger[0], "G01-000001", null, null, null, false),
            new(Ledger[1], "G01-000002", "INV \"9\"", null, null, false),
            new(PaymentReversed, null, null, null, LedgerKind.Payment, false),
        ];

        // The period starts after bill 1 and ends on the payment day, so the later reversal falls
        // outside it.
        var st = SupplierLedgerRules.Statement(Star, lines, new DateOnly(2026, 2, 5), new DateOnly(2026, 3, 5));

        // Bill 1 is brought forward as 1,000. Bill 2 lifts the balance to 1,500, and the payment
        // brings it to 300. The rows come back in date order.
        Assert.Equal((1000m, 300m), (st.BroughtForward, st.Closing));
        Assert.Equal(
        [
            new StatementRow(2, new DateOnly(2026, 2, 8), "Bill G01-000002 · invoice INV \"9\"", 500m, null, 1500m, false, false),
            new StatementRow(3, new DateOnly(2026, 3, 5), "Payment · Bank transfer · ref CHQ-1", null, 1200m, 300m, true, false),
        ], st.Rows);
        Assert.Equal("Reversed: payment", SupplierLedgerRules.Text(lines[3]));

        // The CSV adds brought-forward and closing rows. Dates are day/month/year, amounts have
        // two decimals, and unused cells are empty. Detail fields are quoted, with inner quotes
        // doubled.
        Assert.Equal(
            "Date,Details,Bill (Rs),Paid or credit (Rs),Balance (Rs)\n" +
            "05/02/2026,Brought forward,,,1000.00\n" +
            "08/02/2026,\"Bill G01-000002 · invoice INV \"\"9\"\"\",500.00,,1500.00\n" +
            "05/03/2026,\"Payment · Bank transfer · ref CHQ-1\",,1200.00,300.00\n" +
            "05/03/2026,Closing balance,,,300.00\n",
            SupplierLedgerRules.Csv(st).ReplaceLineEndings("\n"));
        // On 58 mm paper the printed text still carries the closing balance line.
        Assert.Matches(@"BALANCE OWED +Rs 300\r?\n", SupplierLedgerRules.PrintText(["Corner Shop"], st, DateTimeOffset.UnixEpoch, 58));
    }

    /// <summary>
    /// Each case gives exactly one error on the named field, with "today" set to the 15th. Amount 0
    /// and three decimals fail, and the 16th is in the future. "yesterday" does not parse, and the
    /// 61-character reference is over the 60 limit.
    /// </summary>
    [Theory]
    [InlineData("0", PaymentMethod.Cash, "05/03/2026", "", PaymentField.Amount, SupplierLedgerRules.AmountInvalid)]
    [InlineData("12.345", PaymentMethod.Cash, "05/03/2026", "", PaymentField.Amount, SupplierLedgerRules.AmountInvalid)]
    [InlineData("500", null, "05/03/2026", "", PaymentField.Method, SupplierLedgerRules.MethodRequired)]
    [InlineData("500", PaymentMethod.Cash, "16/03/2026", "", PaymentField.Date, SupplierLedgerRules.DateFuture)]
    [InlineData("500", PaymentMethod.Cash, "yesterday", "", PaymentField.Date, SupplierLedgerRules.DateInvalid)]
    [InlineData("500", PaymentMethod.Cheque, "05/03/2026", "CHQ-0000000000-0000000000-0000000000-0000000000-0000000000-12", PaymentField.Reference, "Use 60 characters or fewer")]
    public void Payment_entry_errors(string amount, PaymentMethod? method, string date, string reference, PaymentField field, string message)
    {
        var result = SupplierLedgerRules.ValidatePayment(new PaymentDraft
        {
            AmountText = amount, Method = method, DateText = date, Reference = reference,
        }, new DateOnly(2026, 3, 15));
        Assert.Equal(KeyValuePair.Create(field, message), Assert.Single(result.Errors));
    }

    [Fact]
    public void Valid_payment_reads_back_its_figures()
    {
        // The "Rs" prefix and thousands separator are accepted, giving 1250.50, and an ISO date
        // parses as well as day/month/year. The reference's inner whitespace collapses to single
        // spaces and is trimmed, and a blank note becomes null.
        var result = SupplierLedgerRules.ValidatePayment(new PaymentDraft
        {
            AmountText = "Rs 1,250.50", Method = PaymentMethod.JazzCash, DateText = "2026-03-15", Reference = "  TX \n 9 ", Note = " ",
        }, new DateOnly(2026, 3, 15));

        Assert.Empty(result.Errors);
        Assert.Equal((1250.50m, new DateOnly(2026, 3, 15), "TX 9", (string?)null), (result.Amount, result.Date!.Value, result.Reference, result.Note));
    }
}
