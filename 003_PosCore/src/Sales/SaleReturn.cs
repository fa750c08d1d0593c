/*
 * Holds one stored return against an original bill, with its refunded lines. A SaleReturn points
 * back to the sale by SaleId and BillNo, carries the refund total and an optional exchange sale,
 * and owns its ReturnLine list. Each line points back through ReturnId and names the sale line it
 * refunds.
 */
using System;
using System.Collections.Generic;

namespace Pos.Core.Sales;

/// <summary>One return on an original bill. This is money: the till pays the customer.
/// A return is never edited, so what was paid out always reconciles.</summary>
public class SaleReturn
{
    public long Id { get; set; }
    /// <summary>Prefixed return sequence (ReturnNumbers).</summary>
    public required string ReturnNo { get; set; }
    public long SaleId { get; set; }
    public required string BillNo { get; set; }
    public int CounterId { get; set; }
    public required string Cashier { get; set; }
    public string? Reason { get; set; }
    /// <summary>Refunded to the customer.</summary>
    public decimal RefundTotal { get; set; }
    /// <summary>The exchange sale this return was rung with, or null for a plain return.</summary>
    public long? ExchangeSaleId { get; set; }
    /// <summary>When the return receipt printed, or null if it didn't.</summary>
    public DateTime? ReceiptPrintedAtUtc { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    /// <summary>
    /// Starts as an empty list rather than null, so a return loaded without lines can still be
    /// enumerated.
    /// </summary>
    public List<ReturnLine> Lines { get; set; } = new();
}

public class ReturnLine
{
    public long Id { get; set; }
    public long ReturnId { get; set; }
    public long SaleLineId { get; set; }
    public int ProductId { get; set; }
    public required string NameSnapshot { get; set; }
    /// <summary>
    /// A decimal, so fractional quantities can be represented.
    /// </summary>
    public decimal Qty { get; set; }
    /// <summary>The refund per unit for this line.</summary>
    public decimal UnitRefund { get; set; }
    public decimal Amount { get; set; }
    /// <summary>True if stock came back with the returned qty.</summary>
    public bool Restocked { get; set; }
}
