/*
 * Wraps the DataConflict reason and the database constraint name that refused a save, so a screen
 * can show the matching fix. The message repeats both; the database error travels as the inner
 * exception.
 */
namespace Pos.Core.Abstractions;

/// <summary>The database said no to this save, and the caller can do something about it: trim the name, pick
/// another barcode, put the text in digits instead of letters. Not a bug and not "try again later".</summary>
public sealed class DataConflictException(DataConflict conflict, string constraint, Exception? inner = null) : Exception($"Save refused: {conflict} ({constraint})", inner)
{
    public DataConflict Conflict { get; } = conflict;
    public string Constraint { get; } = constraint;
}
