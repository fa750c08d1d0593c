/*
 * One delivery from a supplier as stored: its header (supplier, invoice, total, counter) and who
 * created, posted and reversed it and when, with its lines. A draft has no receipt number.
 */
namespace Pos.Core.Suppliers;

public class GoodsReceipt
{
    public long Id { get; set; }
    /// <summary>Made by the screen, so saving the same receipt twice can't store two.</summary>
    public Guid ClientKey { get; set; }
    /// <summary>Null while a draft; given when the receipt is posted.</summary>
    public string? ReceiptNo { get; set; }
    public int SupplierId { get; set; }
    public ReceiptStatus Status { get; set; }
    public string? InvoiceNo { get; set; }
    public DateOnly? InvoiceDate { get; set; }
    public string? Notes { get; set; }
    public decimal Total { get; set; }
    public int CounterId { get; set; }
    public required string CreatedBy { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public string? PostedBy { get; set; }
    public DateTime? PostedAtUtc { get; set; }
    public string? ReversedBy { get; set; }
    public DateTime? ReversedAtUtc { get; set; }
    public string? ReverseReason { get; set; }
    /// <summary>The supplier return this receipt replaces, when it does.</summary>
    public long? ReplacesReturnId { get; set; }
    public List<GoodsReceiptLine> Lines { get; set; } = [];
}
