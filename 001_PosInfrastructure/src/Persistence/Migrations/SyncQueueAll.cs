/*
 * Installs a PostgreSQL function that empties sync_outbox, then copies every row of each table in
 * CloudRestore.Tables into it as a non-deleted entry, keyed by the row's id as text with the whole
 * row as jsonb. It returns the number of rows queued. FunctionSql fills the table list when the
 * migration runs, so tables added to CloudRestore.Tables later need the SQL applied again. For
 * example, products and sales become array['products', 'sales']. Names that to_regclass cannot
 * resolve are skipped rather than failing.
 */
using System.Linq;
using Pos.Infrastructure.Cloud;

namespace Pos.Infrastructure.Persistence.Migrations;

/// <summary>
/// Adds the one-shot queue-all function. It snapshots every synced table into the outbox as "upsert" rows, so the sync workers upload the complete dataset: the on-ramp for online-only work that was recorded before a counter had a remote, and for turning sync on with months of offline history. It clears the outbox first, so running it twice cannot double-queue. The function is defined here (Up) rather than only in the fix-up/cloud-sync SQL files, because the SQL files are not part of the installed application: a migration is the one channel that reaches every deployed database. The body is shared with Pos.Checks, which applies the same migrations, so the check suite exercises the function these migrations actually create.
/// </summary>
[Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(PosDbContext))]
[Microsoft.EntityFrameworkCore.Migrations.Migration("20261125084410_SyncQueueAll")]
public partial class SyncQueueAll : Microsoft.EntityFrameworkCore.Migrations.Migration
{
    /// <inheritdoc />
    protected override void Up(Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
    {
        // Because the SQL uses create or replace, applying it again overwrites the existing
        // definition instead of raising an error. With 3 product rows and 2 sale rows, the
        // function queues 5 outbox rows and returns 5.
        migrationBuilder.Sql(FunctionSql());
    }

    /// <summary>The function body: one row per synced row, snapshotted as "upsert" with its data, deletions excluded (a hard delete needs no push; the restore re-creates what exists). Shared beyond the migration so the source check can apply the same body to a database built another way.</summary>
    internal static string FunctionSql() => """
        create or replace function pos_sync_queue_all() returns bigint language plpgsql as $fn$
        declare
            t text;
            queued bigint := 0;
            n bigint;
        begin
            delete from sync_outbox;
            foreach t in array array[{0}] loop
                if to_regclass(t) is not null then
                    execute format('insert into sync_outbox (entity, key, deleted, data) select %L, x.id::text, false, to_jsonb(x) from %I x order by x.id', t, t);
                    get diagnostics n = row_count;
                    queued := queued + n;
                end if;
            end loop;
            return queued;
        end
        $fn$;
        """.Replace("{0}", string.Join(", ", CloudRestore.Tables.Select(t => "'" + t + "'")));

    /// <inheritdoc />
    protected override void Down(Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
    {
        // Because of if exists, this step still succeeds when the function is absent. Rows the
        // function already queued stay in sync_outbox.
        migrationBuilder.Sql("drop function if exists pos_sync_queue_all();");
    }
}
