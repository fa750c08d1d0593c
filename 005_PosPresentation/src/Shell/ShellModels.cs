/*
 * Immutable records for the shell screens; value equality compares every field, so two rows
 * holding the same data count as equal.
 */
namespace Pos.Presentation.Shell;

public sealed record RestoreOption(DateOnly? Day, string Title, string Detail);

public sealed record LookupRow(
    int Id,
    string Name,
    string Details,
    string StockText,
    bool IsOutOfStock,
    bool IsLowStock,
    string PricesText,
    string? CostText,
    string? ExpiryText,
    bool IsExpired)
{
    /// <summary>
    /// Only a null text marks a missing value.
    /// </summary>
    public bool HasCost => CostText is not null;
    public bool HasExpiry => ExpiryText is not null;
}
