/*
 * Restores a downloaded cloud snapshot into an empty PostgreSQL database, all inside one
 * transaction. RestoreAsync first checks for a device token and that both the sales and products
 * tables are empty. It then pages through SnapshotAsync and sorts each record's raw JSON into a
 * bucket per name in Tables. Inside the transaction it clears the outbox and the target tables
 * children-first, then reinserts parents-first at the original ids. After that it realigns the id
 * sequences and backfills racks. Problems found before the transaction return a message, while
 * errors inside it throw.
 */
using System.Data;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using Pos.Core.Licensing;
using Pos.Infrastructure.Persistence;

namespace Pos.Infrastructure.Cloud;

/// <summary>
/// Pulls a tenant's cloud snapshot down into the (empty) local database — how a
/// shopkeeper gets Peltatix on a new machine with their whole store intact.
/// The other half of <see cref="CloudBackup"/>: same payload shape, same
/// table/column walk, only the direction and the replace mode differ.
/// </summary>
public sealed class CloudRestore
{
    private readonly DbContextOptions<PosDbContext> _options;
    private readonly ICloudClient _cloud;
    private readonly LicenceGuard _licence;
    /// <summary>
    /// When null, the connection string is taken from _options through CloudBackup.Connection on
    /// each restore.
    /// </summary>
    private readonly string? _connectionString;

    public CloudRestore(
        DbContextOptions<PosDbContext> options, ICloudClient cloud, LicenceGuard licence,
        string? connectionString = null)
    {
        _options = options;
        _cloud = cloud;
        _licence = licence;
        _connectionString = connectionString;
    }

    /// <summary>
    /// Downloads the snapshot and writes it into the local database. Returns an
    /// error message — surfaced verbatim to the shopkeeper — or null on success.
    /// Destructive on purpose: the local database is an empty first-run one, so
    /// this pours the cloud copy in over it. Never run it against a store that
    /// already has sales or products.
    /// </summary>
    public async Task<string?> RestoreAsync(
        IProgress<string>? progress = null, CancellationToken ct = default)
    {
        // The token goes with every SnapshotAsync call; without one the restore stops before any
        // connection is opened.
        var deviceToken = _licence.DeviceToken;
        if (deviceToken is null)
        {
            return "This PC isn't activated.";
        }

        await using var connection = new NpgsqlConnection(_connectionString ?? CloudBackup.Connection(_options));
        await connection.OpenAsync(ct);

        // Only onto an empty store: restoring on top of real sales would be
        // silent data corruption.
        await using (var existing = new NpgsqlCommand(
            "select (select count(*) from sales) + (select count(*) from products)",
            connection))
        {
            // The scalar sums both counts. For example, 0 sales and 3 products gives 3, so the
            // restore is refused.
            if (Convert.ToInt64(await existing.ExecuteScalarAsync(ct)) > 0)
            {
                return "This PC already has sales or products, so the backup can't be " +
                    "restored onto it.";
            }
        }

        progress?.Report("Downloading your records…");
        // One list per table in Tables, matched ordinally. The dictionary only buckets rows, and
        // insert order still comes from Tables.
        var tables = Tables.ToDictionary(t => t, _ => new List<string>(), StringComparer.Ordinal);
        long restored = 0;
        // Paging cursor: the first request sends 0 and each later one sends the previous page's
        // NextAfter. The loop ends on the first page whose NextAfter is null.
        long after = 0;
        while (true)
        {
            var result = await _cloud.SnapshotAsync(_licence.DeviceId, deviceToken, after, ct);
            // A failed result, or an OK one with no page, aborts before any local write. Records
            // already buffered are discarded.
            if (result is not { IsOk: true, Value: { } page })
            {
                return result.Error ?? "The backup couldn't be downloaded. Try again.";
            }

            foreach (var record in page.Records)
            {
                // Records whose Entity is not in Tables are dropped and not counted in restored.
                if (tables.TryGetValue(record.Entity, out var rows))
                {
                    // The raw JSON text is kept as-is so it can be handed to the insert as a jsonb
                    // parameter.
                    rows.Add(record.Data.GetRawText());
                    restored++;
                }
            }

            progress?.Report($"Downloading your records… {restored:N0}");
            if (page.NextAfter is not { } next) break;
            after = next;
        }

        progress?.Report($"Restoring {restored:N0} records…");
        // The set local settings below last only until this transaction ends, so every statement
        // must run on this same connection.
        await using var transaction = await connection.BeginTransactionAsync(ct);
        // sync_restore: no change-tracking triggers while the parents (store,
        // counters, racks, cashiers, products) are placed at their original IDs.
        await Exec(connection, "set local pos.sync_restore = 'on'", ct);
        // Checking of fk_products_rack is put off until commit. This only works if that constraint
        // is declared deferrable.
        await Exec(connection, "set constraints fk_products_rack deferred", ct);
        // Everything an empty local has recorded is scaffolding, and the
        // downloaded snapshot is the shop's real history. Leaving the scaffolding
        // would queue spurious outbox rows to re-push to the place they just
        // came from.
        await Exec(connection, "delete from sync_outbox", ct);

        // Reverse order deletes child tables before their parents. A table with nothing in the
        // snapshot is not deleted, so its local rows stay.
        foreach (var table in Tables.Reverse())
        {
            if (tables[table].Count > 0)
            {
                await Exec(connection, $"delete from {table}", ct);
            }
        }

        foreach (var table in Tables)
        {
            // Each record's keys are filtered against the table's real columns. For example, a
            // record with id, name and extra against columns id and name inserts only id and name,
            // and any column missing from the JSON takes its default.
            var columns = await ColumnsAsync(connection, table, ct);
            foreach (var json in tables[table])
            {
                using var document = JsonDocument.Parse(json);
                var names = document.RootElement.EnumerateObject()
                    .Select(p => p.Name).Where(columns.Contains).ToList();
                var column = string.Join(", ", names.Select(c => "\"" + c + "\""));

                /* jsonb_populate_record -> insert ... select re-creates every row at
                   its original ID (identity columns take a supplied value). It also
                   handles the types Npgsql won't infer from a parameter:
                   discounts and percentages, dates and timestamps, json. */
                await using var insert = new NpgsqlCommand(
                    $"insert into {table} ({column}) " +
                    $"select {column} from jsonb_populate_record(null::{table}, @row::jsonb)",
                    connection);
                // The JSON is sent as a text parameter and cast to jsonb in the SQL.
                insert.Parameters.AddWithValue("row", json);
                await insert.ExecuteNonQueryAsync(ct);
            }

            // Rows left identity-placed: realign the sequence or the first sale typed
            // after a restore collides. The singletons are skipped.
            if (table is not ("store" or "store_barcode_sequence") && tables[table].Count > 0)
            {
                // setval is called with its default is_called, and greatest keeps the value at
                // least 1. For example, ids 1 to 250 set the sequence to 250, so the next
                // generated id is 251.
                await Exec(
                    connection,
                    $"select setval(pg_get_serial_sequence('{table}', 'id'), " +
                    $"greatest((select max(id) from {table}), 1))",
                    ct);
            }
        }

        // Racks: create the directory entries the products reference; rack_location
        // stays as it was sent.
        await Exec(connection,
            "insert into racks (name) select distinct rack_location from products " +
            "where rack_location is not null and rack_location not in (select name from racks)", ct);

        // Commit is where the deferred fk_products_rack is finally checked. Disposing the
        // transaction without reaching this line rolls everything back, leaving the database as it
        // was.
        await transaction.CommitAsync(ct);
        progress?.Report($"Restored {restored:N0} records.");
        return null;
    }

    private static async Task Exec(NpgsqlConnection connection, string sql, CancellationToken ct)
    {
        // Runs a single statement for its effect only; any rows it returns are ignored.
        await using var command = new NpgsqlCommand(sql, connection);
        await command.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Reads the column names of one table in the public schema. The ordinal set makes JSON keys
    /// match the catalogue names case-sensitively.
    /// </summary>
    private static async Task<HashSet<string>> ColumnsAsync(
        NpgsqlConnection connection, string table, CancellationToken ct)
    {
        await using var command = new NpgsqlCommand(
            "select column_name from information_schema.columns " +
            "where table_schema = 'public' and table_name = @t", connection);
        command.Parameters.AddWithValue("t", table);
        var columns = new HashSet<string>(StringComparer.Ordinal);
        await using var reader = await command.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct)) columns.Add(reader.GetString(0));
        return columns;
    }

    /* Restore wipes these in reverse order (children before their parents) and
       re-inserts in forward order. */
    public static readonly string[] Tables =
    {
        "store", "counters", "categories", "racks", "cashiers",
        "products", "product_packs", "store_barcode_sequence",
        "sales", "sale_lines", "sale_payments",
        "returns", "return_lines",
        "suppliers", "supplier_returns",
        "goods_receipts", "goods_receipt_lines", "supplier_return_lines",
        "supplier_products", "supplier_ledger",
        "stock_movements", "audit_events",
    };
}
