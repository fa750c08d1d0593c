/*
 * Names each box on the item form, including the pack fields, so a refused save can point the
 * panel at exactly one of them.
 */
namespace Pos.Core.Catalog;

/// <summary>What a bad product entry refused, by which box: the panel points at that box under its own label.
/// One reason per save, so one cue suffices for the complaint.</summary>
public enum ProductField
{
    Name, Barcode, Category, Unit, Price, Cost, LowStockLevel, OpeningStock,
    GenericName, RackLocation,
    PackPerBox, PackPerStrip, PackBoxPrice, PackStripPrice, PackTabletPrice, PackBoxBarcode, PackStripBarcode,
}
