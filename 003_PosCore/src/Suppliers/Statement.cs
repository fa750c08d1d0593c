namespace Pos.Core.Suppliers;

/// <summary>One turn of a supplier's statement - a charge, a payment, or a
/// reversal - with the running balance after it.</summary>
/// <remarks>A payment carries its own text; a charge names a <i>purchase</i>, never
/// an invoice.</remarks>
/// <param name="CanReverse">True only on a <b>payment entry</b> - a reversal reverses
/// a payment, and there is nothing to reverse on a charge. These flags exist so the
/// screen need not decode the remark itself.</param>
/// <param name="IsReversed">True when a reversing entry's reference names this row
/// as what it undoes.</param>
public sealed record StatementRow(
    long EntryId,
    DateOnly Date,
    string Text,
    decimal? Charge,
    decimal? Paid,
    decimal Balance,
    bool CanReverse,
    bool IsReversed);

/// <summary>A supplier statement for a date span - a brought-forward figure and
/// rows, read off the ledger rows, with every sign inverted because we are the
/// debtor here.</summary>
/// <param name="BroughtForward">Position at start of day on <paramref name="From"/>.</param>
/// <param name="Closing">Position at close of day on <paramref name="To"/>.</param>
public sealed record Statement(
    string SupplierName,
    string SupplierCode,
    DateOnly From,
    DateOnly To,
    decimal BroughtForward,
    IReadOnlyList<StatementRow> Rows,
    decimal Closing);
