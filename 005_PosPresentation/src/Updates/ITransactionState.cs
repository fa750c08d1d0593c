namespace Pos.Presentation.Updates;

/// <summary>
/// Whether the cashier is part-way through a till transaction, so that a
/// restart for an update can be held off until it is finished.
/// </summary>
public interface ITransactionState
{
    /// <summary>
    /// <c>true</c> while a transaction is in progress.
    /// </summary>
    bool HasActiveTransaction { get; }

    /// <summary>
    /// Raised whenever <see cref="HasActiveTransaction"/> could have changed.
    /// </summary>
    event EventHandler TransactionStateChanged;
}
