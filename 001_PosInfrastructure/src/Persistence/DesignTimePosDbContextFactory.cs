/*
 * EF Core design-time tools, such as migrations, call this factory to build PosDbContext with the
 * shared options and a fixed local connection string.
 */
using Microsoft.EntityFrameworkCore.Design;
using Pos.Infrastructure.Persistence;

namespace Pos.Infrastructure.Persistence;

internal sealed class DesignTimePosDbContextFactory : IDesignTimeDbContextFactory<PosDbContext>
{
    public PosDbContext CreateDbContext(string[] args)
    {
        return new PosDbContext(PosDb.Options("Host=localhost;Database=pos_design_time;Username=design_time"));
    }
}
