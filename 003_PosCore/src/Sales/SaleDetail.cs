using System.Linq;

namespace Pos.Core.Sales;

/// <summary>A bill with the name of the counter it was taken on, when that name is known.
/// The lines live on <see cref="Sale.Lines"/>.</summary>
public sealed record SaleDetail(Sale Sale, string? CounterName)
{
    /// <summary>Units sold, the way the list counts them: sold quantity of the generic lines plus
    /// one per classified line — so the detail's total items line up with the bill list.</summary>
    public decimal Items => Sale.Lines.Sum(l => l.PackText is null ? l.Qty : 1m);
}
