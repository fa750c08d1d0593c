/*
 * Describes the original bill as it is seen while a return is built: each line's sold and returned
 * quantities with its category window, the earlier returns, and the amount already refunded.
 * ReturnContext wraps the sale detail with these and works out what is left to refund and how many
 * items have gone back. ReturnRequestLine carries the chosen quantity and restock choice for one
 * sale line.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Pos.Core.Sales;

/// <summary>What a bill looks like when a sale is being returned against it: each line keeps its
/// sold and already-returned quantities and its amount, so a return can never be refunded for
/// more than the customer paid.</summary>
public sealed record ReturnableLine(
    long SaleLineId,
    int ProductId,
    string Name,
    decimal UnitPrice,
    decimal SoldQty,
    decimal ReturnedQty,
    decimal Amount,
    string Category,
    int WindowDays,
    string? PackText = null,
    string? PackUnit = null)
{
    /// <summary>What can still be returned from this line.</summary>
    public decimal Returnable => Math.Max(0, SoldQty - ReturnedQty);

    /// <summary>True if this line was sold in packs.</summary>
    public bool HasPacks => PackText != null;
}

/// <summary>A past return on the bill, carried so the sale the return is built against knows what
/// has already gone back and for how much.</summary>
public sealed record ReturnSummary(
    long Id,
    string ReturnNo,
    DateTime AtUtc,
    decimal Items,
    decimal Total,
    string Cashier,
    bool IsExchange);

/// <summary>Everything the policy needs about the original bill.</summary>
public sealed record ReturnContext(
    SaleDetail Detail,
    IReadOnlyList<ReturnableLine> Lines,
    decimal RefundedSoFar,
    RefundDiscountMode Mode,
    IReadOnlyList<ReturnSummary> Returns)
{
    /// <summary>
    /// Shortcut to the sale inside Detail; RefundableLeft reads its Total.
    /// </summary>
    public Sale Sale => Detail.Sale;

    /// <summary>What the bill has left to refund; zero for a bill wiped out entirely by earlier
    /// returns.</summary>
    public decimal RefundableLeft => Math.Max(0, Sale.Total - RefundedSoFar);

    /// <summary>
    /// Adds ReturnedQty over every line whatever its unit, and is 0 when there are no lines: lines
    /// with 2 and 0.5 returned give 2.5.
    /// </summary>
    public decimal ReturnedItems => Lines.Sum(l => l.ReturnedQty);
}

/// <summary>One requested line of a return: how much, and whether it comes back into stock.</summary>
public sealed record ReturnRequestLine(long SaleLineId, decimal Qty, bool Restock = true);
