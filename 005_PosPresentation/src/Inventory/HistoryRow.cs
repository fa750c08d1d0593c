using Pos.Core.Inventory;

namespace Pos.Presentation.Inventory;

/// <summary>
/// One row on the movement-history ledger: a single <c>stock_movements</c> entry
/// with everything the UI needs pre-formatted.
/// </summary>
public sealed record HistoryRow(long Id, string When, string Product,
                                MovementKind Kind, string MovementLabel,
                                string Quantity, bool IsIn,
                                string? Reason, string? Note,
                                string? BillNo, string StockAfter, string Unit);
