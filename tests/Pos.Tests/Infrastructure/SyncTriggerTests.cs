/*
 * Checks the database triggers on categories that queue a sync_outbox row for each insert, update
 * and delete. Each row carries the name as it stood after the change, and a delete carries no
 * name. Setting pos.sync_restore on within a transaction stops the triggers from queuing anything.
 * OutboxAsync reads the categories' outbox rows in id order and maps them onto OutboxRow through
 * the quoted column aliases.
 */
using Microsoft.EntityFrameworkCore;
using Pos.Core.Catalog;
using Pos.Infrastructure.Persistence;
using Xunit;

namespace Pos.Tests.Infrastructure;

public class SyncTriggerTests
{
    private sealed record OutboxRow(string Key, bool Deleted, string? Name);

    [Fact]
    public async Task Insert_update_and_delete_each_queue_an_outbox_row_except_while_restoring()
    {
        await using var database = await TestDatabase.CreateAsync();
        await using var db = new PosDbContext(PosDb.Options(database.ConnectionString));
        await db.Database.MigrateAsync();

        var category = new Category { Name = "Dairy" };
        db.Categories.Add(category);
        await db.SaveChangesAsync();
        category.Name = "Milk";
        await db.SaveChangesAsync();
        db.Categories.Remove(category);
        await db.SaveChangesAsync();

        var key = category.Id.ToString();
        Assert.Equal(
            [new OutboxRow(key, false, "Dairy"), new OutboxRow(key, false, "Milk"), new OutboxRow(key, true, null)],
            await OutboxAsync(db));

        await using (var restore = await db.Database.BeginTransactionAsync())
        {
            // A set local lasts only until the transaction ends, so the flag is off again for
            // later work on the same connection.
            await db.Database.ExecuteSqlRawAsync("set local pos.sync_restore = 'on'");
            var restored = new Category { Name = "Bakery" };
            db.Categories.Add(restored);
            await db.SaveChangesAsync();
            restored.Name = "Bread";
            await db.SaveChangesAsync();
            db.Categories.Remove(restored);
            await db.SaveChangesAsync();
            await restore.CommitAsync();
        }

        // There are still three rows, so none of the changes made during the restore were queued.
        Assert.Equal(3, (await OutboxAsync(db)).Count);
    }

    private static Task<List<OutboxRow>> OutboxAsync(PosDbContext db) =>
        db.Database.SqlQueryRaw<OutboxRow>(
                "select key as \"Key\", deleted as \"Deleted\", data->>'name' as \"Name\" from sync_outbox where entity = 'categories' order by id")
            .ToListAsync();
}
