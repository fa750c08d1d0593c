/*
 * What one shelf label shows: the store name (optional), the product name, the barcode value and
 * the price as it is printed.
 */
namespace Pos.Core.Labels;

public sealed record LabelContent(string? Store, string Name, string Barcode, string Price);
