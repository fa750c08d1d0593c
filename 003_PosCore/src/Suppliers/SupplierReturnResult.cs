/*
 * Each workflow action ends in exactly one of three nested cases: a saved return, validation
 * errors, or a refusal message.
 */
namespace Pos.Core.Suppliers;

/// <summary>Closed outcome of a supplier-return workflow action.</summary>
public abstract record SupplierReturnResult
{
    /// <summary>
    /// Private, so only the nested records can derive from this type.
    /// </summary>
    private SupplierReturnResult() { }

    public sealed record Saved(SupplierReturn Return) : SupplierReturnResult;
    public sealed record Invalid(ReturnErrors Errors) : SupplierReturnResult;
    public sealed record Refused(string Message) : SupplierReturnResult;
}
