/*
 * Closed set of return outcomes, kept closed by the private constructor: saved with any receipt
 * problem, invalid with cashier-facing words, or failed.
 */
namespace Pos.Core.Sales;

public abstract record ReturnResult
{
    private ReturnResult() { }

    public sealed record Saved(SaleReturn Return, string? ReceiptProblem) : ReturnResult;

    public sealed record Invalid(string Message) : ReturnResult;

    public sealed record Failed(string Message) : ReturnResult;
}
