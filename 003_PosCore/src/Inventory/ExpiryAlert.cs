/*
 * Records that pair a product's stock details with one received batch, its expiry date, supplier
 * and receipt.
 */
using Pos.Core.Catalog;

namespace Pos.Core.Inventory;

public sealed record ExpiryProduct(int Id, string Name, ProductUnit Unit, decimal Stock, string Barcode, bool TrackExpiry, PackSizes? Packs = null);

public sealed record ExpiryBatch(
    long LineId,
    int ProductId,
    string BatchNo,
    DateOnly Expiry,
    int Received,
    string ReceiptNo,
    string SupplierName,
    DateTime ReceivedAtUtc,
    int SupplierId = 0);
