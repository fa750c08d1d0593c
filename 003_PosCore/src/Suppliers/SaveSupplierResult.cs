/*
 * How saving a supplier ended: saved, field errors, a likely duplicate that needs "save anyway",
 * or refused (read-only licence or user, or the supplier changed or went elsewhere). The private
 * constructor keeps the four nested records the only outcomes.
 */
namespace Pos.Core.Suppliers;

public abstract record SaveSupplierResult
{
    private SaveSupplierResult() { }

    public sealed record Saved(Supplier Supplier) : SaveSupplierResult;
    public sealed record Invalid(IReadOnlyDictionary<SupplierField, string> Errors) : SaveSupplierResult;
    public sealed record PossibleDuplicate(string Message) : SaveSupplierResult;
    public sealed record Refused(string Message) : SaveSupplierResult;
}
