/*
 * Models a supplier ledger write's outcome as a closed set of three cases: a saved entry,
 * validation errors keyed by payment field, or one refusal message.
 */
using System.Collections.Generic;

namespace Pos.Core.Suppliers;

/// <summary>
/// The result of the single command that writes to the supplier settlement ledger.
/// Discriminated union: the calling code must handle every case.
/// </summary>
public abstract record LedgerResult
{
    /// <summary>
    /// The private constructor lets only the nested sealed records derive, so Saved, Invalid and
    /// Refused are the only possible results.
    /// </summary>
    private LedgerResult() { }

    /// <summary>The operation went through; the resulting ledger entry.</summary>
    public sealed record Saved(SupplierLedgerEntry Entry) : LedgerResult;

    /// <summary>The input was rejected by a validation rule.</summary>
    public sealed record Invalid(IReadOnlyDictionary<PaymentField, string> Errors) : LedgerResult;

    /// <summary>The operation was refused without checking the fields (a provider error and the like).</summary>
    public sealed record Refused(string Message) : LedgerResult;
}
