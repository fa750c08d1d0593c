/*
 * A closed result for saving a supplier payment: the private constructor lets only the nested Done
 * and Refused derive, so matching both covers every case.
 */
namespace Pos.Core.Suppliers;

/// <summary>
/// The outcome of a supplier payment save — one shape so the editor reads the
/// same story whether the payment was saved or refused.
/// </summary>
public abstract record LedgerOutcome
{
    private LedgerOutcome() { }

    /// <summary>The payment just saved, as it now reads.</summary>
    public sealed record Done(SupplierLedgerEntry Entry) : LedgerOutcome;

    /// <summary>Nothing was saved; <paramref name="Message"/> is how the screen
    /// says so.</summary>
    public sealed record Refused(string Message) : LedgerOutcome;
}
