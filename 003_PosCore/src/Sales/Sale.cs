/*
 * Records of a completed sale: the Sale header with its totals and cash handling, its payment rows
 * and its item lines, each row linked to the sale by SaleId. The name, unit price and pack fields
 * are stored on each line itself rather than read from the product.
 */
using Pos.Core.Settings;
using Pos.Core.Suppliers;

namespace Pos.Core.Sales;

public class Sale
{
    public long Id { get; set; }
    public required string BillNo { get; set; }
    public int CounterId { get; set; }
    public Counter? Counter { get; set; }
    public required string Cashier { get; set; }
    public decimal Subtotal { get; set; }
    public decimal Discount { get; set; }
    public decimal Total { get; set; }
    public decimal CashReceived { get; set; }
    public decimal Change { get; set; }
    /// <summary>Credit from same-counter returns; only the rest had to be paid here.</summary>
    public decimal ReturnCredit { get; set; }
    /// <summary>What the non-cash payment rows add up to — the part of Total that wasn't cash.</summary>
    public decimal OtherPaid { get; set; }
    public DateTime? ReceiptPrintedAtUtc { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    /// <summary>
    /// Both lists start empty, not null, so callers can enumerate or add to them without a null
    /// check.
    /// </summary>
    public List<SalePayment> Payments { get; set; } = [];
    public List<SaleLine> Lines { get; set; } = [];
}

public class SalePayment
{
    public long Id { get; set; }
    public long SaleId { get; set; }
    public int LineNo { get; set; }
    public PaymentMethod Method { get; set; }
    public decimal Amount { get; set; }
    public string? Reference { get; set; }
}

public class SaleLine
{
    public long Id { get; set; }
    public long SaleId { get; set; }
    public int ProductId { get; set; }
    public required string NameSnapshot { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal Qty { get; set; }
    /// <summary>
    /// Amount is stored as its own value rather than computed from UnitPrice and Qty.
    /// </summary>
    public decimal Amount { get; set; }
    /// <summary>Pack rendering captured at sale time: null = single, else display text + rows JSON.</summary>
    public string? PackText { get; set; }
    public string? PackRows { get; set; }
}
