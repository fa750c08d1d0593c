/*
 * Defines the supplier filter kinds and a chip record that pairs one kind with its label and
 * count.
 */
using System.Globalization;

namespace Pos.Presentation.Suppliers;

public enum SupplierFilter
{
    Incomplete,
    Primary,
    Mismatch,
    NoPrimary,
    StockZero,
    StockRed,
}

public sealed record SupplierFilterChip(SupplierFilter Filter, string Label, int Count)
{
    /// <summary>"Label · Count" — untuk display inline berdampingan.</summary>
    public string Text => $"{Label} · {Count.ToString("N0", CultureInfo.InvariantCulture)}";
}
