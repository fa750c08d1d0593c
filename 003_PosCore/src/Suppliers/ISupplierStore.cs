using Pos.Core.Audit;

namespace Pos.Core.Suppliers;

/// <summary>The file under the supplier screen. Pos.Core defines it; Pos.Data implements it. Every member is a
/// read or one atomic save together with its audit row.</summary>
public interface ISupplierStore
{
    /// <summary>Every supplier — active and not — for the screen's list.</summary>
    Task<IReadOnlyList<Supplier>> ListAsync(CancellationToken ct = default);

    /// <summary>Null when the id names no supplier.</summary>
    Task<Supplier?> GetAsync(int id, CancellationToken ct = default);

    /// <summary>Atomic save — the row and its audit event.</summary>
    Task AddAsync(Supplier supplier, AuditEvent audit, CancellationToken ct = default);

    /// <summary>Versioned save under one transaction — returns the outcome instead of partial-saving on a race.</summary>
    Task<SupplierUpdate> UpdateAsync(
        Supplier changed, uint expectedVersion, AuditEvent audit, CancellationToken ct = default);

    /// <summary>Newest-first supplier audit trail.</summary>
    Task<IReadOnlyList<AuditEvent>> HistoryAsync(int supplierId, CancellationToken ct = default);
}
