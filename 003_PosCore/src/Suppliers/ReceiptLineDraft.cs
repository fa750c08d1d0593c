/*
 * Mirrors one form line entirely as text, except for the product id, so that invalid or half-typed
 * input is kept until a later parse; every text field starts as an empty string rather than null.
 */
namespace Pos.Core.Suppliers;

/// <summary>
/// One editable receipt line as entered on the form; values are kept as raw text.
/// </summary>
public sealed record ReceiptLineDraft
{
    public int ProductId { get; init; }
    public string Name { get; init; } = string.Empty;
    public string QtyText { get; init; } = string.Empty;
    public string PackSizeText { get; init; } = string.Empty;
    public string CostText { get; init; } = string.Empty;
    public string BonusText { get; init; } = string.Empty;
    public string RejectedText { get; init; } = string.Empty;
    public string SupplierItemCode { get; init; } = string.Empty;
    public string ExpiryText { get; init; } = string.Empty;
    public string BatchText { get; init; } = string.Empty;
}
