/*
 * A closed outcome type: the private constructor lets only the three nested records derive from
 * it.
 */
namespace Pos.Core.Suppliers;

public abstract record ReceiptResult
{
    private ReceiptResult() { }

    public sealed record Saved(GoodsReceipt Receipt)   : ReceiptResult;
    public sealed record Invalid(ReceiptErrors Errors) : ReceiptResult;
    public sealed record Refused(string Message)       : ReceiptResult;
}
