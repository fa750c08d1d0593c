/*
 * Checks the startup routine that prepares a shop's database before the program runs. On an empty
 * database it takes a backup first, applies every migration the program knows and reports them. A
 * second run then finds nothing to do, takes no backup and reports Ready. A database whose
 * migration history names a migration the program lacks is refused as newer, and no backup folder
 * is made. Each test works on its own throwaway database from TestDatabase, and ListDumpAsync
 * reads a backup's table of contents with pg_restore.
 */
using System.Diagnostics;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using Pos.Infrastructure.Database;
using Pos.Infrastructure.Persistence;
using Xunit;

namespace Pos.Tests.Infrastructure;

public class DatabaseStartupTests
{
    [Fact]
    public async Task Empty_database_is_backed_up_then_migrated_and_the_next_start_is_ready()
    {
        await using var database = await TestDatabase.CreateAsync();
        // The folder starts empty and is removed in the finally block, which is what lets the last
        // assertion expect exactly one file in it.
        var backups = Directory.CreateTempSubdirectory("pos-backups-").FullName;
        try
        {
            var startup = new DatabaseStartup(database.ConnectionString, backups, "");

            var first = await startup.RunAsync();

            await using var db = new PosDbContext(PosDb.Options(database.ConnectionString));
            // These are the migrations compiled into the program; equality with both the reported
            // list and the applied list shows that all of them ran, in the same order.
            var known = db.Database.GetMigrations().ToList();
            Assert.True(first.CanStart, first.Detail);
            Assert.Equal(known, first.AppliedMigrations);
            Assert.Equal(known, await db.Database.GetAppliedMigrationsAsync());
            Assert.False(db.Database.HasPendingModelChanges());
            // The backup holds the database as it was before the update: empty.
            Assert.True(File.Exists(first.BackupFile));
            // The dump's listing names no table because the backup was taken before any migration
            // ran.
            Assert.DoesNotContain("TABLE", await ListDumpAsync(first.BackupFile!));

            var second = await startup.RunAsync();

            Assert.Equal(StartupOutcome.Ready, second.Outcome);
            Assert.Null(second.BackupFile);
            Assert.Empty(second.AppliedMigrations);
            Assert.Single(Directory.GetFiles(backups));
        }
        finally
        {
            Directory.Delete(backups, recursive: true);
        }
    }

    [Fact]
    public async Task Database_with_a_migration_the_program_does_not_know_is_refused_as_newer()
    {
        await using var database = await TestDatabase.CreateAsync();
        await using (var connection = new NpgsqlConnection(database.ConnectionString))
        {
            await connection.OpenAsync();
            await using var command = new NpgsqlCommand(
                "create table __ef_migrations_history (\"MigrationId\" varchar(150) primary key, \"ProductVersion\" varchar(32) not null);"
                + "insert into __ef_migrations_history values ('29990101000000_FromTheFuture', '10.0.3');", connection);
            await command.ExecuteNonQueryAsync();
        }
        // The path is only built and never created, so the last assertion shows the refusal came
        // before any backup was attempted.
        var backups = Path.Combine(Path.GetTempPath(), "pos-backups-" + Guid.NewGuid().ToString("N"));

        var result = await new DatabaseStartup(database.ConnectionString, backups, "").RunAsync();

        Assert.Equal(StartupOutcome.NewerSchema, result.Outcome);
        Assert.False(result.CanStart);
        Assert.Contains("29990101000000_FromTheFuture", result.Detail);
        Assert.False(Directory.Exists(backups));
    }

    private static async Task<string> ListDumpAsync(string dump)
    {
        var tool = PostgresBackup.FindTool("pg_restore", null) ?? throw new InvalidOperationException("pg_restore is not on PATH.");
        using var process = Process.Start(new ProcessStartInfo(tool, ["--list", dump]) { RedirectStandardOutput = true })!;
        var listing = await process.StandardOutput.ReadToEndAsync();
        await process.WaitForExitAsync();
        Assert.Equal(0, process.ExitCode);
        return listing;
    }
}
