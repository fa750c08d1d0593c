/*
 * Builds Npgsql options for PosDbContext from a connection string. The design-time factory reuses
 * these options, so both share the same history table and timeout.
 */
using Microsoft.EntityFrameworkCore;

namespace Pos.Infrastructure.Persistence;

public static class PosDb
{
    public static DbContextOptions<PosDbContext> Options(string connectionString)
    {
        return new DbContextOptionsBuilder<PosDbContext>()
            .UseNpgsql(connectionString, npgsql =>
            {
                npgsql.MigrationsHistoryTable("__ef_migrations_history");
                // Value is in seconds and applies to each database command.
                npgsql.CommandTimeout(30);
            })
            .Options;
    }
}
