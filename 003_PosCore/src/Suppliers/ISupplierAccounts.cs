/*
 * Serves the supplier accounts screen: balances, a paid-in figure for a date window, per-supplier
 * statements, and ledger writes for payments, opening balances and reversals. Each write answers
 * with a LedgerResult. AddOpeningAsync takes the amount and date as raw text, so parsing them and
 * refusing bad values happen behind this interface. Printing a statement returns the status line
 * for the bar.
 */
namespace Pos.Core.Suppliers;

/// <summary>The supplier accounts screen: balances, statements, payments, opening balances and reversals.</summary>
public interface ISupplierAccounts
{
    /// <summary>Supplier accounts are owner-only — the screen is read-only elsewhere, and a direct call says why.</summary>
    bool CanSee { get; }
    /// <summary>
    /// The text the screen shows in read-only mode; it matters when CanSee is false.
    /// </summary>
    string WhyReadOnly { get; }

    /// <summary>Every supplier's balance — the cards on the accounts screen.</summary>
    Task<IReadOnlyList<SupplierAccount>> AccountsAsync(CancellationToken ct = default);

    /// <summary>What was paid in during [from, to] — the accounts screen's one summary figure.</summary>
    Task<decimal> PaidAsync(DateOnly from, DateOnly to, CancellationToken ct = default);

    /// <summary>One supplier's card: starting balance, the entries in the window, and a closing balance.</summary>
    Task<Statement> StatementAsync(int supplierId, DateOnly from, DateOnly to, CancellationToken ct = default);

    /// <summary>Records what was handed over to the supplier — an optional reference and note ride along.</summary>
    Task<LedgerResult> RecordPaymentAsync(PaymentDraft draft, CancellationToken ct = default);

    /// <summary>Records what was owed from before the store started using this program. The amount must not be
    /// zero; the date reads "as of" and cannot be in the future.</summary>
    Task<LedgerResult> AddOpeningAsync(
        Guid clientKey, int supplierId, string amountText, string dateText, string? note,
        CancellationToken ct = default);

    /// <summary>Withdraws an entry by writing a mirrored one beside it, recording why — the original stays on the
    /// card; a second withdraw of the same entry is refused. The reason is required.</summary>
    Task<LedgerResult> ReverseAsync(long entryId, string reason, CancellationToken ct = default);

    /// <summary>Prints the statement to the receipt printer — what is on screen, not the whole ledger —
    /// and returns the message line for the bar.</summary>
    Task<string> PrintStatementAsync(Statement statement, CancellationToken ct = default);
    /// <summary>
    /// The date this service treats as today, and a natural end for the from/to windows the reads
    /// take.
    /// </summary>
    DateOnly Today { get; }
}
