/*
 * Holds the form state of one return before validation; SupplierReturnRules.Validate turns it into
 * a saved return or field and line errors.
 */
namespace Pos.Core.Suppliers;

/// <summary>
/// Model for the return-to-supplier screen. The shopkeeper's job: record a return and give the
/// supplier a voucher.
/// </summary>
public sealed record ReturnDraft
{
    public long? Id { get; init; }                 // null = new draft
    /// <summary>
    /// Copied unchanged onto the saved return by Validate.
    /// </summary>
    public Guid ClientKey { get; init; }
    public int? SupplierId { get; init; }
    public string Notes { get; init; } = string.Empty;
    /// <summary>
    /// Order matters: a line's index here keys its errors and sets its LineNo as index + 1.
    /// </summary>
    public IReadOnlyList<ReturnLineDraft> Lines { get; init; } = Array.Empty<ReturnLineDraft>();
}
