/*
 * Raised when a save loses a row-version race. The message the cashier sees is fixed.
 */
namespace Pos.Core.Abstractions;

/// <summary>Several tills keep one store's data in one file over the network, so two saves can arrive
/// within a millisecond of each other. Every entity carries a row version the database bumps on each save
/// — an edit remembers the version it opened and the repository refuses the save when the file's version
/// has moved on. The message is what a cashier sees, in their language, so it stays plain.</summary>
public sealed class ConcurrencyConflictException : Exception
{
    /// <summary>
    /// The optional inner exception keeps the underlying cause, and the message is the same
    /// whatever that cause is.
    /// </summary>
    public ConcurrencyConflictException(Exception? inner = null) : base("The record was changed by someone else. Reload and try again.", inner)
    {
    }
}
