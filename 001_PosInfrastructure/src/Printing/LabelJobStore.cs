/*
 * Records label print jobs for one counter. CreateAsync inserts a job in the Printing state with
 * nothing confirmed and returns its new id, and SaveProgressAsync later updates that row's
 * confirmed count and status by id. Each call uses and disposes its own context, so no tracked
 * entities survive between calls.
 */
using Microsoft.EntityFrameworkCore;
using Pos.Core.Labels;
using Pos.Infrastructure.Persistence;

namespace Pos.Infrastructure.Printing;

/// <summary>
/// Keeps "how many stickers did we print, and where did the printer stop" in the database,
/// one counter's rows at a time.
/// </summary>
public sealed class LabelJobStore : ILabelJobStore
{
    private readonly DbContextOptions<PosDbContext> _options;
    private readonly int _counterId;

    public LabelJobStore(DbContextOptions<PosDbContext> options, int counterId)
    {
        _options = options;
        _counterId = counterId;
    }

    public async Task<long> CreateAsync(LabelPrintRequest request, CancellationToken ct = default)
    {
        var db = new PosDbContext(_options);
        try
        {
            var job = new LabelJob
            {
                ProductId = request.ProductId,
                Barcode = request.Barcode,
                CounterId = _counterId,
                Printer = request.PrinterName,
                LabelSize = request.Size.Id,
                Requested = request.Count,
                ConfirmedPrinted = 0,
                Status = LabelJobStatus.Printing
            };
            db.LabelJobs.Add(job);
            await db.SaveChangesAsync(ct);
            // The Id is read after SaveChangesAsync because the database assigns it on insert.
            return job.Id;
        }
        finally
        {
            await db.DisposeAsync();
        }
    }

    public async Task SaveProgressAsync(long jobId, int confirmedPrinted, LabelJobStatus status, CancellationToken ct = default)
    {
        var db = new PosDbContext(_options);
        try
        {
            // FirstAsync throws for an unknown id, so progress is never silently dropped; the
            // lookup is not filtered by counter.
            var job = await db.LabelJobs.FirstAsync(j => j.Id == jobId, ct);
            // The count is overwritten, not added to, so callers pass the running total.
            job.ConfirmedPrinted = confirmedPrinted;
            job.Status = status;
            await db.SaveChangesAsync(ct);
        }
        finally
        {
            await db.DisposeAsync();
        }
    }
}
