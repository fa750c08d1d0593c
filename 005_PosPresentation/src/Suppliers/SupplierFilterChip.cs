/*
 * Defines the chip record that pairs one supplier filter kind (SupplierFilter.2.cs) with its
 * label and count.
 */
using System.Globalization;

namespace Pos.Presentation.Suppliers;

public sealed record SupplierFilterChip(SupplierFilter Filter, string Label, int Count)
{
    /// <summary>"Label · Count" — untuk display inline berdampingan.</summary>
    public string Text => $"{Label} · {Count.ToString("N0", CultureInfo.InvariantCulture)}";
}
