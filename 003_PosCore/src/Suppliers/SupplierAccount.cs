namespace Pos.Core.Suppliers;

/// <summary>One supplier with its balance position, as the list shows it.</summary>
/// <param name="Balance">Payable - positive means we owe them, negative means they
/// owe us.</param>
/// <param name="Overdue">What is owing against invoices already judged overdue.
/// A slice of <paramref name="Balance"/>.</param>
public sealed record SupplierAccount(
    int SupplierId,
    string Code,
    string Name,
    bool IsActive,
    string TermsText,
    decimal Balance,
    decimal Overdue,
    DateOnly? OldestDue,
    DateOnly? LastPayment);
