/*
 * Declares immutable positional records for each message; sync and snapshot records carry entity
 * payloads as raw JsonElement, so any entity shape passes through without its own type.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Pos.Licensing;

public sealed record UpdatePolicyResponse(string MinimumVersion, string Message);
public sealed record ApiError(string Code, string Message);

/// <summary>
/// Data is nullable here, unlike SnapshotRecord.Data, so a sync record may be sent without a
/// payload.
/// </summary>
public sealed record SyncRecord(long OutboxId, string Entity, string Key, bool Deleted, JsonElement? Data, DateTime ChangedAtUtc);
public sealed record SyncBatchRequest(IReadOnlyList<SyncRecord> Records);
public sealed record SyncBatchResponse(long AcceptedUpTo);

public sealed record SnapshotRecord(long Seq, string Entity, string Key, JsonElement Data);
public sealed record SnapshotPage(IReadOnlyList<SnapshotRecord> Records, long? NextAfter);

public sealed record BackupDay(DateOnly Day, DateTime TakenAtUtc, long SizeBytes, string Sha256, string AppVersion, string Schema, string DeviceName);
