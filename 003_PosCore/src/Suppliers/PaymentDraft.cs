/*
 * Holds the supplier payment form's entries as typed, with amount and date kept as raw text so
 * validation can still report on them while they are wrong; every string member starts empty
 * rather than null.
 */
namespace Pos.Core.Suppliers;

/// <summary>What the payment form holds, as the attendant typed it - raw text for
/// the amount and the date, because both want a hint and a message while they are
/// still wrong. Validation in <see cref="SupplierAccountService.RecordPaymentAsync"/> brings
/// the text to a figure, not the other way round.</summary>
/// <remarks>Keyed, see <see cref="PaymentCommit"/>.</remarks>
public sealed record PaymentDraft
{
    public Guid ClientKey { get; init; }
    public int SupplierId { get; init; }
    public string AmountText { get; init; } = string.Empty;
    /// <summary>
    /// Nullable, so a draft can exist before any method is picked.
    /// </summary>
    public PaymentMethod? Method { get; init; }
    public string DateText { get; init; } = string.Empty;
    public string Reference { get; init; } = string.Empty;
    public string Note { get; init; } = string.Empty;
}
