/*
 * Defines the chip record that pairs one supplier filter kind (SupplierFilter.cs) with its
 * label and count.
 */
using System.Globalization;

namespace Pos.Presentation.Suppliers;

public sealed record SupplierFilterChip(SupplierFilter Filter, string Label, int Count)
{
    /// <summary>"Label · Count" — shown inline, side by side.</summary>
    public string Text => $"{Label} · {Count.ToString("N0", CultureInfo.InvariantCulture)}";
}
