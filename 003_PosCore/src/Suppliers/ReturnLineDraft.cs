/*
 * One editable row of a return request, kept as typed text; SupplierReturnRules.ValidateLine
 * parses it into a saved line or field errors.
 */
namespace Pos.Core.Suppliers;

/// <summary>One line in the request. Price comes from the linked purchase (snapshot on the line).</summary>
public sealed record ReturnLineDraft
{
    /// <summary>
    /// Copied straight onto the saved line; validation does not check it.
    /// </summary>
    public int ProductId { get; init; }
    /// <summary>
    /// Becomes the line's NameSnapshot, which the voucher wraps and prints as the item heading.
    /// </summary>
    public string Name { get; init; } = string.Empty;

    /// <summary>Quantity as typed, e.g. "1,000".</summary>
    public string QtyText { get; init; } = string.Empty;

    /// <summary>
    /// Optional here: validation saves a missing reason as ReturnReason.Other and does not report
    /// an error for it.
    /// </summary>
    public ReturnReason? Reason { get; init; }

    /// <summary>Value per piece as typed, e.g. "335" or "82.50". Empty on a full credit, which
    /// moves prices from the purchase before validation.</summary>
    public string ValueText { get; init; } = string.Empty;

    /// <summary>Link to a purchase batch. Set when a credit is picked from the works list (or
    /// chosen in the linked-purchase picker); null on a manual request, where
    /// <see cref="BatchNo" /> and <see cref="ExpiryDate" /> travel instead.</summary>
    public long? ReceiptLineId { get; init; }

    /// <summary>Batch typed by hand on a request; printed on the voucher, not used to take the
    /// stock. A linked line takes these from the purchase at save.</summary>
    public string? BatchNo { get; init; }

    /// <summary>Expiry typed by hand, or the purchase's expiry on a linked line.</summary>
    /// <remarks>
    /// Reasons are NOT checked against this date. The shop picks the reason.
    /// </remarks>
    public DateOnly? ExpiryDate { get; init; }
}
