/*
 * Closed set of outcomes for a manual stock adjustment; the private constructor allows only the
 * three nested records.
 */
namespace Pos.Core.Inventory;

public abstract record AdjustResult
{
    private AdjustResult()
    {
    }

    public sealed record Saved(decimal Before, decimal After) : AdjustResult;

    public sealed record Invalid(IReadOnlyDictionary<AdjustmentField, string> Errors, decimal StockNow) : AdjustResult;

    public sealed record Missing : AdjustResult;
}
