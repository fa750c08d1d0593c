/*
 * Holds one supplier ledger row as a mutable class that the account service fills in field by
 * field when it records payments and openings.
 */
namespace Pos.Core.Suppliers;

/// <summary>
/// One row in a supplier's ledger. A negative <see cref="Amount"/> is money paid out,
/// a positive one is what is owed, such as an opening figure.
/// </summary>
public class SupplierLedgerEntry
{
    public long Id { get; set; }

    /// <summary>
    /// Chosen on the client before anything is saved.
    /// </summary>
    public Guid ClientKey { get; set; }

    public int SupplierId { get; set; }

    public LedgerKind Kind { get; set; }

    /// <summary>
    /// Payments are written negative and openings positive, so the sign alone separates money paid
    /// from money owed.
    /// </summary>
    public decimal Amount { get; set; }

    /// <summary>The day the money or the bill moved, as written.</summary>
    public DateOnly EntryDate { get; set; }

    /// <summary>The day a bill falls due.</summary>
    public DateOnly? DueDate { get; set; }

    public long? GoodsReceiptId { get; set; }

    public long? SupplierReturnId { get; set; }

    /// <summary>The entry this one reverses.</summary>
    public long? ReversesEntryId { get; set; }

    public PaymentMethod? Method { get; set; }

    /// <summary>Cheque number, bank reference, whatever the shopkeeper has for it.</summary>
    public string? Reference { get; set; }

    public string? Note { get; set; }

    /// <summary>
    /// Required, so every new entry must set it. The account service fills it from the session's
    /// cashier name.
    /// </summary>
    public required string CreatedBy { get; set; }

    public int CounterId { get; set; }

    /// <summary>
    /// Taken from the clock's UTC time when the entry is built, unlike EntryDate, which the user
    /// enters.
    /// </summary>
    public DateTime CreatedAtUtc { get; set; }
}
