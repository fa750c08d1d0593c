namespace Pos.Core.Catalog;

/// <summary>One step in a round-up chain, as the product editor shows it: a name and a number.</summary>
public sealed record PackLevel(
    string Name,
    int Tablets,
    decimal Price,
    bool PriceTyped = true,
    string? Barcode = null);
