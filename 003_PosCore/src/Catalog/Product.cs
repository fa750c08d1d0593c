/*
 * Holds one catalogue item with its price, optional cost, stock, shelf place and barcode, plus
 * pack rows that are turned into a PackSizes on demand.
 */
namespace Pos.Core.Catalog;
public class Product
{
	public int Id { get; set; }
	public required string Name { get; set; }
	public string? Barcode { get; set; }
	public BarcodeKind? BarcodeKind { get; set; }
	public int CategoryId { get; set; }
	/// <summary>
	/// Starts as null despite its non-nullable type, so it must be filled before it is read.
	/// </summary>
	public Category Category { get; set; } = null!;
	public ProductUnit Unit { get; set; }
	public decimal Price { get; set; }
	public decimal? Cost { get; set; }
	public decimal StockQty { get; set; }
	public decimal? LowStockLevel { get; set; }
	public bool IsActive { get; set; } = true;
	public bool TrackExpiry { get; set; }
	public string? GenericName { get; set; }
	public string? RackLocation { get; set; }
	public uint RowVersion { get; set; }
	public List<ProductPack> Packs { get; set; } = [];
	/// <summary>
	/// Builds a fresh PackSizes from Packs on every read, or returns null when there are no packs.
	/// </summary>
	public PackSizes? PackSizes => Packs.Count == 0 ? null : new PackSizes([.. Packs.Select(k => new PackLevel(k.Name, k.Tablets, k.Price, k.PriceTyped, k.Barcode))]);
}
public class ProductPack
{
	public int Id { get; set; }
	public int ProductId { get; set; }
	public required string Name { get; set; }
	public int Tablets { get; set; }
	public decimal Price { get; set; }
	public bool PriceTyped { get; set; } = true;
	public string? Barcode { get; set; }
}
