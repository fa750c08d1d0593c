/*
 * Holds one queued change for sending to another shop: the entity name, the row's business key,
 * the change time, and either a JSON payload or a deleted flag with no payload.
 */
namespace Pos.Infrastructure.Persistence;

/// <summary>
/// One queued replication delivery for a remote peer. Holds the raw change
/// as learned from the local node.
/// </summary>
public class SyncOutboxRow
{
    public long Id { get; set; }

    /// <summary>Wire entity name (e.g. "category").</summary>
    public required string Entity { get; set; }

    /// <summary>The row's stable business key (name, bill number).</summary>
    public required string Key { get; set; }

    /// <summary>True for a tombstone; <see cref="Data"/> is null.</summary>
    public bool Deleted { get; set; }

    /// <summary>Raw live payload (snake_case JSON), or null for a tombstone.</summary>
    public string? Data { get; set; }

    /// <summary>The source row's per-row change time.</summary>
    public System.DateTime ChangedAtUtc { get; set; }
}
