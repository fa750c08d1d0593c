/*
 * Keeps one counter's label settings in the store database and prints a test label through a raw
 * printer port. Each read or save opens its own PosDbContext from the stored options, so no
 * database state is held between calls, and the counter id given at construction picks the row.
 * SaveAsync validates before it loads the row, and PrintTestAsync checks the printer with
 * LabelPrinterMessages.Check, the same check that gives ListPrintersAsync its states, before it
 * sends the job.
 */
using Microsoft.EntityFrameworkCore;
using Pos.Core.Sales;
using Pos.Core.Settings;
using Pos.Infrastructure.Persistence;

namespace Pos.Infrastructure.Printing;

/// <summary>
/// Reads and saves the counter's label printer and label, and prints the test
/// label — straight to the printer port, so the test reads exactly as a sale
/// label would and says at once whether the printer will take the job.
/// </summary>
public sealed class LabelPrinterSetup : ILabelPrinterSetup
{
    private readonly DbContextOptions<PosDbContext> _options;
    private readonly int _counterId;
    private readonly IRawPrinterPort _port;

    public LabelPrinterSetup(DbContextOptions<PosDbContext> options, int counterId, IRawPrinterPort port)
    {
        _options = options;
        _counterId = counterId;
        _port = port;
    }

    /// <summary>
    /// Task.Run keeps the port's listing off the caller's thread, and the token only stops the work
    /// if it has not yet started.
    /// </summary>
    public Task<IReadOnlyList<InstalledPrinter>> ListPrintersAsync(CancellationToken ct = default) =>
        Task.Run(() => (IReadOnlyList<InstalledPrinter>)_port.List()
            .Select(p => new InstalledPrinter(p.Name, p.Port, LabelPrinterMessages.Check(p.Name, p.Status).State))
            .ToList(), ct);

    public async Task<LabelPrinterSettings> GetAsync(CancellationToken ct = default)
    {
        await using var db = new PosDbContext(_options);
        // No tracking, since nothing read here is written back.
        var counter = await db.Counters.AsNoTracking().FirstOrDefaultAsync(x => x.Id == _counterId, ct);
        // A missing counter row still yields settings: for id 7 the name is "Counter 7", with the
        // store name shown, English and zero offsets. SaveAsync, by contrast, refuses a missing
        // row.
        return new LabelPrinterSettings(
            _counterId,
            counter?.Name ?? $"Counter {_counterId}",
            string.IsNullOrWhiteSpace(counter?.LabelPrinter) ? null : counter!.LabelPrinter,
            LabelSizes.Find(counter?.LabelSize).Id,
            counter?.LabelShowsStoreName ?? true,
            counter?.LabelLanguage ?? LabelLanguage.Tspl,
            counter?.LabelOffsetXMm ?? 0m,
            counter?.LabelOffsetYMm ?? 0m);
    }

    /// <summary>The store's name, for a test label that shows it.</summary>
    public async Task<string> StoreNameAsync(CancellationToken ct = default)
    {
        await using var db = new PosDbContext(_options);
        var store = await db.Store.AsNoTracking().FirstOrDefaultAsync(ct);
        // With no store row the label gets an empty name.
        return store?.Name ?? string.Empty;
    }

    public async Task SaveAsync(LabelPrinterSettings settings, CancellationToken ct = default)
    {
        // Both checks run before the database is opened, so a bad size or offset leaves the row
        // untouched.
        if (LabelSizes.All.All(s => s.Id != settings.SizeId))
            throw new ArgumentOutOfRangeException(nameof(settings), "Not one of the label sizes.");
        if (!LabelRules.IsOffset(settings.OffsetXMm) || !LabelRules.IsOffset(settings.OffsetYMm))
            throw new ArgumentOutOfRangeException(nameof(settings), "The position moves −3 to +3 mm in 0.5 mm steps.");

        await using var db = new PosDbContext(_options);
        // The row is tracked here, so the assignments below are what SaveChangesAsync writes.
        var counter = await db.Counters.FirstOrDefaultAsync(x => x.Id == _counterId, ct)
                      ?? throw new InvalidOperationException($"Counter {_counterId} isn't set up in the store database.");

        // A name such as " Labels 1 " is stored as "Labels 1", and a blank one as null.
        counter.LabelPrinter = string.IsNullOrWhiteSpace(settings.PrinterName) ? null : settings.PrinterName.Trim();
        counter.LabelSize = settings.SizeId;
        counter.LabelShowsStoreName = settings.ShowStoreName;
        counter.LabelLanguage = settings.Language;
        counter.LabelOffsetXMm = settings.OffsetXMm;
        counter.LabelOffsetYMm = settings.OffsetYMm;
        await db.SaveChangesAsync(ct);
    }

    public async Task PrintTestAsync(LabelPrinterSettings settings, CancellationToken ct = default)
    {
        /*
         * A plain one-line reason, so the screen says what to do next
         * rather than showing an internal error.
         */
        var printerName = settings.PrinterName ?? string.Empty;
        // A null name skips the port and reports the counter as not set up.
        var check = LabelPrinterMessages.Check(settings.PrinterName, settings.PrinterName is null ? null : _port.Status(printerName));
        if (!check.IsReady) throw new ReceiptPrinterException(check.Message);

        // The real thing, so the store sees exactly what a sale label reads.
        var storeName = settings.ShowStoreName ? await StoreNameAsync(ct) : null;
        var job = TestLabel.Commands(storeName, settings);

        // The port already says what went wrong, in a sentence; wrap
        // anything else so a caller only meets one exception type.
        try { _port.Send(printerName, "POS test label", job); }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // Cancellation passes through unwrapped; every other send failure becomes one
            // ReceiptPrinterException that names the printer.
            throw new ReceiptPrinterException($"The label printer \"{printerName}\" refused the test label ({e.Message}).");
        }
    }
}
