/*
 * Holds a product's entry with price, cost, low stock and opening stock as strings, plus category,
 * unit, barcodes, expiry flag and optional pack entry.
 */
namespace Pos.Core.Catalog;
public sealed record ProductDraft
{
	public string Name { get; init; } = string.Empty;
	public string? Barcode { get; init; }
	public int? CategoryId { get; init; }
	public ProductUnit Unit { get; init; }
	public string PriceText { get; init; } = string.Empty;
	public string CostText { get; init; } = string.Empty;
	public string LowStockText { get; init; } = string.Empty;
	public bool TrackExpiry { get; init; }
	public string? StoreBarcode { get; init; }
	public string? TrustedBarcode { get; init; }
	public string OpeningStockText { get; init; } = string.Empty;
	public PackDraft? Packs { get; init; }
	public string? GenericNameText { get; init; } = string.Empty;
	public string? RackText { get; init; } = string.Empty;
}
