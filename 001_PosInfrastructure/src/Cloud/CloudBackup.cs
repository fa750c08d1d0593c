/*
 * Uploads the sync_outbox table to the cloud service in id order, one batch at a time, and deletes
 * rows once the server acknowledges them. RunAsync opens its own connection and takes a PostgreSQL
 * advisory lock, so only one run proceeds among all processes sharing the database. It then
 * compacts the outbox and checks the licence. Next it repeats NextBatchAsync, SyncBatchAsync and a
 * delete up to the acknowledged id until the outbox is empty or an upload falls short. The lock is
 * released in finally on that same connection. PendingAsync counts the remaining rows through EF
 * Core.
 */
using Microsoft.EntityFrameworkCore;
using Npgsql;
using Pos.Core.Licensing;
using Pos.Infrastructure.Persistence;
using Pos.Licensing;

namespace Pos.Infrastructure.Cloud;

public sealed class CloudBackup : ICloudBackup
{
    /// <summary>
    /// Row limit for each NextBatchAsync query, so at most this many records go in one upload.
    /// </summary>
    public const int BatchSize = 500;
    /// <summary>
    /// Fixed advisory lock key. Every process that runs an upload must use the same value for the
    /// lock to exclude the others.
    /// </summary>
    private const long LockKey = 0x0050_4F53_5359_4E43; // "POSSYNC"

    private readonly DbContextOptions<PosDbContext> _options;
    private readonly ICloudClient _cloud;
    private readonly LicenceGuard _licence;
    /// <summary>
    /// When null, the connection string is read from the EF options through Connection.
    /// </summary>
    private readonly string? _connectionString;

    public CloudBackup(DbContextOptions<PosDbContext> options, ICloudClient cloud,
        LicenceGuard licence, string? connectionString = null)
    {
        _options = options;
        _cloud = cloud;
        _licence = licence;
        _connectionString = connectionString;
    }

    /// <summary>
    /// Set only when a run drains the outbox. Busy, failed, offline and partial runs leave the
    /// previous value unchanged.
    /// </summary>
    public DateTime? LastBackupUtc { get; private set; }

    public async Task<BackupOutcome> RunAsync(CancellationToken ct = default)
    {
        await using var connection = new NpgsqlConnection(_connectionString ?? Connection(_options));
        await connection.OpenAsync(ct);

        await using (var lockCommand = new NpgsqlCommand("select pg_try_advisory_lock(@k)", connection))
        {
            lockCommand.Parameters.AddWithValue("k", LockKey);
            // The try variant returns false at once instead of waiting, so a concurrent run yields
            // Busy with nothing sent. The lock is session-level and belongs to this connection.
            if (!(bool)(await lockCommand.ExecuteScalarAsync(ct))!)
                return new BackupOutcome(BackupState.Busy, 0, null);
        }

        try
        {
            await CompactAsync(connection, ct);

            // Uploading needs both the cloud_backup feature and a device token. Without either,
            // the run ends as NotIncluded.
            if (!_licence.Has("cloud_backup") || _licence.DeviceToken is not { } token)
                return new BackupOutcome(BackupState.NotIncluded, 0, null);

            var sent = 0;
            while (true)
            {
                var batch = await NextBatchAsync(connection, ct);
                if (batch.Count == 0)
                {
                    LastBackupUtc = DateTime.UtcNow;
                    return new BackupOutcome(BackupState.UpToDate, sent, null);
                }

                var result = await _cloud.SyncBatchAsync(_licence.DeviceId, token,
                    new SyncBatchRequest(batch), ct);
                // On failure this batch's rows stay in the outbox for the next run, and sent
                // counts only earlier batches.
                if (!result.IsOk || result.Value is null)
                    return new BackupOutcome(result.Offline ? BackupState.Offline : BackupState.Failed,
                        sent, result.Error);

                await using (var delete = new NpgsqlCommand(
                    "delete from sync_outbox where id <= @upTo and id = any(@ids)", connection))
                {
                    // Min keeps the delete within the ids this batch actually read. For example,
                    // with a batch of ids 1..500 and AcceptedUpTo 480, rows up to 480 are deleted
                    // and 481..500 remain to be resent.
                    delete.Parameters.AddWithValue("upTo",
                        Math.Min(result.Value.AcceptedUpTo, batch[^1].OutboxId));
                    // Only ids this batch read are deleted, so rows committed later are kept.
                    delete.Parameters.AddWithValue("ids", batch.ConvertAll(r => r.OutboxId).ToArray());
                    await delete.ExecuteNonQueryAsync(ct);
                }

                sent += batch.Count;
                // A short acknowledgement stops the loop instead of resending right away. The rows
                // that remain are picked up by a later run.
                if (result.Value.AcceptedUpTo < batch[^1].OutboxId)
                    return new BackupOutcome(BackupState.Failed, sent,
                        "The server stored only part of the backup. It will try again.");
            }
        }
        finally
        {
            // CancellationToken.None lets the unlock run even after the caller has cancelled.
            await using var unlock = new NpgsqlCommand("select pg_advisory_unlock(@k)", connection);
            unlock.Parameters.AddWithValue("k", LockKey);
            await unlock.ExecuteScalarAsync(CancellationToken.None);
        }
    }

    public async Task<long> PendingAsync(CancellationToken ct = default)
    {
        await using var db = new PosDbContext(_options);
        return await db.SyncOutbox.LongCountAsync(ct);
    }

    /// <summary>
    /// Keeps only the newest change per row before the upload. Rows that are edited and
    /// then updated offline would otherwise replay every intermediate state on the cloud.
    /// </summary>
    private static async Task CompactAsync(NpgsqlConnection connection, CancellationToken ct)
    {
        // The self-join deletes every row that has a higher id for the same entity and key. For
        // example, ids 3, 7 and 9 for one key leave only 9.
        await using var cmd = new NpgsqlCommand(
            "delete from sync_outbox a using sync_outbox b " +
            "where a.entity = b.entity and a.key = b.key and a.id < b.id", connection);
        // Allows up to 300 seconds, since the self-join can be slow on a large outbox.
        cmd.CommandTimeout = 300;
        await cmd.ExecuteNonQueryAsync(ct);
    }

    private static async Task<List<SyncRecord>> NextBatchAsync(NpgsqlConnection connection, CancellationToken ct)
    {
        // Ordering by id matches the "id <= upTo" delete in RunAsync, which is limited to the ids
        // read here, so it removes exactly the rows already uploaded. The data column is cast to
        // text so it can be parsed as JSON here.
        await using var cmd = new NpgsqlCommand(
            $"select id, entity, key, deleted, data::text, changed_at from sync_outbox order by id limit {BatchSize}",
            connection);
        await using var reader = await cmd.ExecuteReaderAsync(ct);

        var rows = new List<SyncRecord>();
        while (await reader.ReadAsync(ct))
        {
            // Clone copies the element so it can be used on its own after this read. A database
            // null becomes a null element.
            System.Text.Json.JsonElement? data = reader.IsDBNull(4)
                ? null
                : System.Text.Json.JsonDocument.Parse(reader.GetString(4)).RootElement.Clone();
            rows.Add(new SyncRecord(
                reader.GetInt64(0), reader.GetString(1), reader.GetString(2),
                reader.GetBoolean(3), data, DateTime.SpecifyKind(reader.GetDateTime(5), DateTimeKind.Utc)));
        }
        return rows;
    }

    /// <summary>
    /// Builds a short-lived context only to read its configured connection string, and disposes it
    /// right after.
    /// </summary>
    internal static string Connection(DbContextOptions<PosDbContext> options)
    {
        using var db = new PosDbContext(options);
        return db.Database.GetConnectionString()!;
    }
}
