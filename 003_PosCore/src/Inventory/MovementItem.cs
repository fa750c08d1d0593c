/*
 * Immutable record of one stock movement, holding its quantity change together with the product's
 * quantity after it.
 */
using Pos.Core.Catalog;

namespace Pos.Core.Inventory;

public sealed record MovementItem(
    long Id,
    DateTime AtUtc,
    int ProductId,
    string? ProductName,
    ProductUnit Unit,
    MovementKind Kind,
    decimal Delta,
    string? Reason,
    string? Note,
    string? BillNo,
    decimal QtyAfter,
    string? UserName,
    string? CounterName);
