using Pos.Core.Audit;

namespace Pos.Core.Suppliers;

/// <summary>The file under the ledger screen. Entries are append-only: a mistake is withdrawn by a reversing
/// entry, so the history says both things. Pos.Core defines it; Pos.Data implements it.</summary>
public interface ISupplierLedgerStore
{
    /// <summary>The one query the screen's columns read, optionally for one supplier.</summary>
    Task<IReadOnlyList<LedgerLine>> LinesAsync(int? supplierId = null, CancellationToken ct = default);

    /// <summary>One atomic save of an entry and its audit row.</summary>
    Task<LedgerOutcome> AddAsync(SupplierLedgerEntry entry, AuditEvent audit, CancellationToken ct = default);

    /// <summary>Reversal is itself a ledger entry carrying the original's id and the reason. Refused when already
    /// reversed.</summary>
    Task<LedgerOutcome> ReverseAsync(
        long entryId, string reason, string user, int counterId, DateOnly today,
        AuditEvent audit, CancellationToken ct = default);
}
