/*
 * Collects validation messages for header fields and, under each line key, for line fields.
 */
using System.Collections.Generic;

namespace Pos.Core.Suppliers;

/// <summary>
/// Validation messages for a receipt: header-field errors and per-line field errors keyed by line.
/// </summary>
public sealed record ReceiptErrors(
    IReadOnlyDictionary<ReceiptField, string> Fields,
    IReadOnlyDictionary<int, IReadOnlyDictionary<ReceiptLineField, string>> Lines)
{
    /// <summary>
    /// True only when both dictionaries are empty; a line key mapped to an empty dictionary still
    /// makes this false.
    /// </summary>
    public bool IsEmpty => Fields.Count == 0 && Lines.Count == 0;
}
