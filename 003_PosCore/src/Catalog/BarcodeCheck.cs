namespace Pos.Core.Catalog;

/// <summary>What a product form makes of the pasted barcode. Same rule and same wording as the P11 form.</summary>
public enum BarcodeCheck { Empty, ValidMaker, StoreFormat, CheckDigitWrong, NotAMakerBarcode }
