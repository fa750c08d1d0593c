/*
 * Hands out units of work, each over a fresh PosDbContext built from the shared options, so no two
 * share change tracking.
 */
using Microsoft.EntityFrameworkCore;
using Pos.Core.Abstractions;

namespace Pos.Infrastructure.Persistence;

public sealed class UnitOfWorkFactory : IUnitOfWorkFactory
{
    private readonly DbContextOptions<PosDbContext> _options;

    public UnitOfWorkFactory(DbContextOptions<PosDbContext> options)
    {
        _options = options;
    }

    public IUnitOfWork Create()
    {
        return new UnitOfWork(new PosDbContext(_options));
    }
}
