/*
 * Decides at start-up whether this counter's store database needs a schema update, and applies it
 * only while holding a cross-PC lock. The static entry point loads and checks the counter's
 * settings, turning missing, unreadable or undecryptable settings into NotConfigured results. It
 * then hands the connection string to an instance. The instance compares the migrations built into
 * the application with those recorded in the database, and refuses when the database has
 * migrations it does not know. When changes are pending, it takes a PostgreSQL advisory lock,
 * compares again, backs up, then migrates, and always releases the lock afterwards.
 */
using Microsoft.EntityFrameworkCore;
using Npgsql;
using Pos.Infrastructure.Persistence;

namespace Pos.Infrastructure.Database;

/// <summary>
/// The counter's single startup gate: look for a pending schema change, back up, and update —
/// as ONE cross-PC operation. When every counter does "look for pending, then apply", two of them
/// can both believe a migration is pending; serializing that decision under a LOCK is what makes
/// the update apply once, and makes PC1's backup cover exactly that change (PC2 arrives later,
/// finds nothing pending, and must NOT back up — that's a second, useless backup).
///
/// Order inside the lock: recompute pending → re-check schema support → back up → apply.
/// The re-check AFTER the lock is not optional: PC1 may have applied the change while PC2 was
/// waiting, and PC2 must then refuse (or find nothing to do), not re-apply.
/// </summary>
public sealed class DatabaseStartup
{
    /// <summary>advisory key (8 bytes) — an arbitrary magic constant, keep it stable.</summary>
    public const long MigrationLockKey = 22605217334380370L;

    /// <summary>
    /// A migration can run long on a real store DB (table rewrites, index builds). Give the apply
    /// step real headroom instead of the 30-second Npgsql default — otherwise the gate can fail a
    /// migration that would have succeeded after a few minutes.
    /// </summary>
    public static readonly TimeSpan MigrationCommandTimeout = TimeSpan.FromMinutes(30);

    /// <summary>
    /// Connection string, backup destination and PostgreSQL tools folder, fixed at construction and
    /// reused by the backup and migration steps.
    /// </summary>
    private readonly string _connectionString;
    private readonly string _backupFolder;
    private readonly string _pgBinFolder;

    /// <summary>
    /// Only stores the values; nothing is validated and no connection is opened until RunAsync.
    /// </summary>
    public DatabaseStartup(string connectionString, string backupFolder, string pgBinFolder)
    {
        _connectionString = connectionString;
        _backupFolder = backupFolder;
        _pgBinFolder = pgBinFolder;
    }

    /// <summary>How long to wait for the migration lock before giving up ("another PC is updating").</summary>
    public TimeSpan LockWait { get; init; } = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Run the gate for THIS counter's saved settings. No settings file =
    /// <see cref="StartupOutcome.NotConfigured"/>, the first-launch guided setup; corrupt/unreadable
    /// settings or an undecryptable password are mapped to the same outcome rather than escaping
    /// as exceptions.
    /// </summary>
    public static async Task<StartupResult> RunForThisCounterAsync(CancellationToken ct = default)
    {
        // A non-Windows platform throws instead of returning an outcome, because the settings are
        // read through a per-user Windows store.
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("POS Desktop runs on Windows.");

        CounterConfig? config;
        try
        {
            // Load yields null when no settings file exists; only I/O, access and JSON errors are
            // caught here, and any other exception propagates to the caller.
            config = CounterConfigStore.Load();
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            return new StartupResult(StartupOutcome.NotConfigured,
                "This counter's settings file can't be read (" + CounterConfigStore.DefaultPath + ").",
                Array.Empty<string>(), null, ex.Message);
        }

        if (config is null)
            return new StartupResult(StartupOutcome.NotConfigured,
                "This counter isn't connected to the store database yet. "
                + "Its settings file was not found: " + CounterConfigStore.DefaultPath,
                Array.Empty<string>(), null, null);

        // A non-null string is a reason to refuse these settings; it becomes the message, and the
        // settings path goes into the result's detail.
        var refusal = CounterConfigStore.WhyNotAllowed(config);
        if (refusal is not null)
            return new StartupResult(StartupOutcome.NotConfigured, refusal,
                Array.Empty<string>(), null, CounterConfigStore.DefaultPath);

        string connectionString;
        try
        {
            connectionString = config.ConnectionString();
        }
        catch (Exception ex) when (ex is System.Security.Cryptography.CryptographicException or FormatException)
        {
            // DPAPI scope is per-user: a copied settings file from another user or PC yields an
            // unreadable password — a local settings problem, NOT a database connectivity one.
            // Send them back to setup.
            return new StartupResult(StartupOutcome.NotConfigured,
                "The database password in this counter's settings can't be read on this PC. "
                + "The counter needs to be set up again.",
                Array.Empty<string>(), null, ex.Message);
        }

        // The instance receives the decrypted connection string together with the backup folder
        // and tools folder from the settings.
        return await new DatabaseStartup(connectionString,
            config.EffectiveBackupFolder, config.PgBinFolder)
            .RunAsync(ct);
    }

    public async Task<StartupResult> RunAsync(CancellationToken ct = default)
    {
        // What the application expects — no connection needed.
        string[] known; List<string> applied;
        // GetMigrations lists the migrations compiled into the application, so this step works
        // even when the server is unreachable.
        await using (var probe = new PosDbContext(PosDb.Options(_connectionString)))
            known = probe.Database.GetMigrations().ToArray();

        // This single session both reads the history and owns the advisory lock; it must stay open
        // until UnlockAsync runs.
        await using var connection = new NpgsqlConnection(_connectionString);
        try
        {
            // Only network, timeout and Npgsql errors become CannotConnect; any other exception
            // propagates.
            await connection.OpenAsync(ct);
        }
        catch (Exception ex) when (ex is NpgsqlException or TimeoutException or System.Net.Sockets.SocketException)
        {
            return new StartupResult(StartupOutcome.CannotConnect,
                "Can't connect to the store database. Check that the store server PC is on and the network is connected.",
                Array.Empty<string>(), null, ex.Message);
        }

        applied = await AppliedMigrationsAsync(connection, ct);
        var comparison = SchemaComparison.Compare(known, applied);

        // Unknown is checked before Pending, so a database with unrecognised migrations is refused
        // even if it also lacks some known ones.
        if (comparison.Unknown.Count > 0)
            return NewerSchema(comparison); // refuse before any lock, backup, or write
        // An up-to-date database returns without locking, so counters that have nothing to apply
        // never wait on one that is updating.
        if (comparison.Pending.Count == 0)
            return new StartupResult(StartupOutcome.Ready, "The database is up to date.",
                Array.Empty<string>());

        // A schema change IS pending — serialize the backup+apply across PCs.
        if (!await TryLockAsync(connection, ct))
            return new StartupResult(StartupOutcome.LockTimeout,
                "Another counter is updating the store database. Wait a minute, then start POS Desktop again.",
                Array.Empty<string>());
        // The try starts right after the lock succeeds, so the finally releases it on every return
        // below, including refusals and failures.
        try
        {
            // Re-check under the lock: another PC may have applied the change while we waited. If
            // that left us with an incompatible assembly, refuse — don't back up, don't migrate.
            applied = await AppliedMigrationsAsync(connection, ct);
            // Without this second comparison, a counter that waited could back up and migrate a
            // database another counter had already updated.
            comparison = SchemaComparison.Compare(known, applied);
            if (comparison.Unknown.Count > 0)
                return NewerSchema(comparison);
            if (comparison.Pending.Count == 0)
                return new StartupResult(StartupOutcome.Ready,
                    "The database was updated by another counter and is up to date.",
                    Array.Empty<string>());

            string? backupPath;
            try
            {
                // Pending is non-empty here because of the check above, so the index from the end
                // is safe; the id of the last pending migration is passed to the backup.
                backupPath = await PostgresBackup.CreateAsync(
                    _connectionString, _backupFolder, comparison.Pending[^1],
                    _pgBinFolder, ct);
            }
            catch (Exception ex) when (ex is InvalidOperationException or IOException
                                           or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
            {
                // A failed backup returns before MigrateAsync, so the schema is left untouched.
                return new StartupResult(StartupOutcome.BackupFailed,
                    "The database needs an update, but the safety backup could not be made, so nothing was changed.",
                    Array.Empty<string>(), null, ex.Message);
            }

            // The migration runs for a longer window than a normal query — give it one, rather
            // than inheriting the provider default and failing a migration that would complete.
            try
            {
                // The migration runs on its own context and connection, while the lock stays with
                // the still-open session above.
                await using var ctx = new PosDbContext(PosDb.Options(_connectionString));
                ctx.Database.SetCommandTimeout(MigrationCommandTimeout);
                // MigrateAsync applies every migration the database lacks, which is exactly the
                // Pending set confirmed under the lock.
                await ctx.Database.MigrateAsync(ct);
            }
            catch (Exception ex) when (ex is NpgsqlException or DbUpdateException or InvalidOperationException)
            {
                // The backup path is returned with the failure so it can be located.
                return new StartupResult(StartupOutcome.MigrationFailed,
                    "The database update failed. The database was left as it was before the failing step; a backup was taken first.",
                    Array.Empty<string>(), backupPath, ex.Message);
            }

            // The migration ids that were pending are reported as the ones applied, e.g. two
            // pending ids give "(2 change(s))".
            return new StartupResult(StartupOutcome.Ready,
                $"The database was updated ({comparison.Pending.Count} change(s)). A backup was taken first.",
                comparison.Pending, backupPath);
        }
        finally
        {
            // UnlockAsync takes no cancellation token, so the lock is released even when the
            // start-up was cancelled.
            await UnlockAsync(connection);
        }
    }

    /// <summary>
    /// The detail joins the unknown ids with commas, e.g. ["A", "B"] becomes "Unknown migrations:
    /// A, B".
    /// </summary>
    private static StartupResult NewerSchema(SchemaComparison comparison) =>
        new(StartupOutcome.NewerSchema,
            "The store database was updated by a newer version of POS Desktop. Install the latest version on this counter before using it.",
            Array.Empty<string>(), null, "Unknown migrations: " + string.Join(", ", comparison.Unknown));

    /// <summary>
    /// Returns the migration ids recorded in the database, or an empty list when there is no
    /// history table, which makes every known migration pending.
    /// </summary>
    private static async Task<List<string>> AppliedMigrationsAsync(NpgsqlConnection connection, CancellationToken ct)
    {
        // A brand-new database has no history table; the schema MUST be applied.
        await using (var exists = new NpgsqlCommand(
            "select to_regclass('public.__ef_migrations_history') is not null", connection))
        {
            // to_regclass yields null for a missing table, so the query always returns a boolean
            // and the cast does not fail.
            if (!(bool)(await exists.ExecuteScalarAsync(ct))!)
                return new List<string>();
        }

        var applied = new List<string>();
        // There is no ORDER BY, so the list order is whatever the server returns; the comparison
        // must not depend on it.
        await using var cmd = new NpgsqlCommand("select \"MigrationId\" from __ef_migrations_history", connection);
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
            applied.Add(reader.GetString(0));
        return applied;
    }

    /// <summary>
    /// Polls a non-blocking lock attempt rather than waiting on a blocking one, so the wait can be
    /// bounded by LockWait and stopped by cancellation.
    /// </summary>
    private async Task<bool> TryLockAsync(NpgsqlConnection connection, CancellationToken ct)
    {
        // With the default five minutes and a 250 ms pause, that is roughly 1,200 attempts before
        // the method gives up with false.
        var deadline = DateTime.UtcNow + LockWait;
        await using var cmd = new NpgsqlCommand("select pg_try_advisory_lock(@key)", connection);
        cmd.Parameters.AddWithValue("key", MigrationLockKey);
        while (true)
        {
            // pg_try_advisory_lock answers immediately; a true result means this session holds the
            // lock until it is unlocked or the session ends.
            if ((bool)(await cmd.ExecuteScalarAsync(ct))!)
                return true;
            // The attempt comes before the deadline check, so at least one attempt is always made,
            // even with a zero LockWait.
            if (DateTime.UtcNow >= deadline)
                return false;
            await Task.Delay(TimeSpan.FromMilliseconds(250), ct);
        }
    }

    private static async Task UnlockAsync(NpgsqlConnection connection)
    {
        if (connection.State != System.Data.ConnectionState.Open)
            return; // the connection died — the session lock went with it anyway
        await using var cmd = new NpgsqlCommand("select pg_advisory_unlock(@key)", connection);
        cmd.Parameters.AddWithValue("key", MigrationLockKey);
        // Releases the session lock taken in TryLockAsync, using the same key.
        await cmd.ExecuteScalarAsync();
    }
}
