/*
 * An immutable record of a receipt form's unparsed state; its non-null defaults mean a fresh draft
 * has empty text and no lines, and edits are made with with-expressions that produce copies.
 */
using System;
using System.Collections.Generic;

namespace Pos.Core.Suppliers;

/// <summary>
/// Editable receipt as entered on the form; values are kept as raw text.
/// </summary>
public sealed record ReceiptDraft
{
    /// <summary>NULL until first save.</summary>
    public long? Id { get; init; }
    /// <summary>Generated once when a new form opens and kept across every save to this draft.</summary>
    public Guid ClientKey { get; init; }
    /// <summary>Nullable — a draft may have no supplier yet.</summary>
    public int? SupplierId { get; init; }
    public string InvoiceNo { get; init; } = string.Empty;
    public string InvoiceDateText { get; init; } = string.Empty;
    public string Notes { get; init; } = string.Empty;
    /// <summary>
    /// Record equality compares this list by reference, so two drafts whose lines match but sit in
    /// different list instances are not equal.
    /// </summary>
    public IReadOnlyList<ReceiptLineDraft> Lines { get; init; } = Array.Empty<ReceiptLineDraft>();
    public long? ReplacesReturnId { get; init; }
    public PaymentMethod? PaidNow { get; init; }
}
