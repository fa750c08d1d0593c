namespace Pos.Core.Catalog;

/// <summary>Whose barcode it is: printed by the maker, or made by the store itself.</summary>
public enum BarcodeKind { Maker, Store }
