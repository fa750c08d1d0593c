/*
 * States and report rows for batches judged against their expiry date.
 */
namespace Pos.Core.Inventory;

public sealed record ExpiryRow(
    ExpiryProduct Product,
    ExpiryBatch Batch,
    decimal EstimatedQty,
    int? DaysLeft,
    ExpiryState State);
