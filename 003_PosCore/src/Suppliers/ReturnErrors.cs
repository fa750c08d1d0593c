/*
 * Holds the validation result for a return draft: messages per form field and, for each failing
 * draft line, messages per line field.
 */
namespace Pos.Core.Suppliers;

/// <summary>
/// Field-keyed validation errors for the return screen. Line errors are keyed by the
/// draft's LINE INDEX (position in <see cref="ReturnDraft.Lines" />), not the database id -
/// the draft may not be saved yet.
/// </summary>
public sealed record ReturnErrors(IReadOnlyDictionary<ReturnField, string> Fields, IReadOnlyDictionary<int, IReadOnlyDictionary<ReturnLineField, string>> Lines)
{
    /// <summary>
    /// Validate uses this to decide whether to build a return; one message anywhere makes the whole
    /// draft fail.
    /// </summary>
    public bool IsEmpty => Fields.Count == 0 && Lines.Count == 0;
}
