/*
 * Records goods sent back to a supplier: a return with its numbered lines, its status and the
 * supplier's decision on the claim. It also records who acted and when at each stage: setting
 * aside, handing over, deciding and cancelling.
 */
namespace Pos.Core.Suppliers;

public class SupplierReturn
{
	public long Id { get; set; }
	public Guid ClientKey { get; set; }
	public string? ReturnNo { get; set; }
	public int SupplierId { get; set; }
	public SupplierReturnStatus Status { get; set; }
	public SupplierDecision Decision { get; set; }
	public RejectedOutcome? Outcome { get; set; }
	/// <summary>
	/// ClaimTotal is what is asked of the supplier. AgreedAmount stays null until an amount is
	/// agreed.
	/// </summary>
	public decimal ClaimTotal { get; set; }
	public decimal? AgreedAmount { get; set; }
	public string? DecisionNote { get; set; }
	public string? Notes { get; set; }
	public int CounterId { get; set; }
	public required string CreatedBy { get; set; }
	public DateTime CreatedAtUtc { get; set; }
	public string? SetAsideBy { get; set; }
	public DateTime? SetAsideAtUtc { get; set; }
	public string? HandedOverBy { get; set; }
	public DateTime? HandedOverAtUtc { get; set; }
	public string? CollectedBy { get; set; }
	public string? SupplierRef { get; set; }
	public string? DecidedBy { get; set; }
	public DateTime? DecidedAtUtc { get; set; }
	public string? CancelledBy { get; set; }
	public DateTime? CancelledAtUtc { get; set; }
	public string? CancelReason { get; set; }
	public List<SupplierReturnLine> Lines { get; set; } = [];
}

public class SupplierReturnLine
{
	public long Id { get; set; }
	public long ReturnId { get; set; }
	public int LineNo { get; set; }
	public int ProductId { get; set; }
	/// <summary>
	/// The product name is kept as it was on the return, so later renames do not change it.
	/// </summary>
	public required string NameSnapshot { get; set; }
	public int Qty { get; set; }
	public ReturnReason Reason { get; set; }
	public decimal UnitValue { get; set; }
	public decimal Amount { get; set; }
	/// <summary>
	/// ReceiptLineId, batch and expiry are optional, so a line can be returned without being traced
	/// to a goods receipt.
	/// </summary>
	public long? ReceiptLineId { get; set; }
	public string? BatchNo { get; set; }
	public DateOnly? ExpiryDate { get; set; }
}
