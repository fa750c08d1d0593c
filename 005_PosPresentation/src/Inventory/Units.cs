using Pos.Core.Catalog;

namespace Pos.Presentation.Inventory;

/// <summary>The names of a product's units.</summary>
public static class Units
{
    /// <summary>The unit's name in the singular.</summary>
    public static string Singular(ProductUnit unit) => unit switch
    {
        ProductUnit.Piece => "piece",
        ProductUnit.Pack => "pack",
        ProductUnit.Dozen => "dozen",
        ProductUnit.Kg => "kg",
        _ => "litre",
    };

    /// <summary>The unit's name in the plural, as shown in the stock readout.</summary>
    public static string Plural(ProductUnit unit) => unit switch
    {
        ProductUnit.Piece => "pieces",
        ProductUnit.Pack => "packs",
        ProductUnit.Dozen => "dozen",
        ProductUnit.Kg => "kg",
        _ => "litres",
    };
}
