/*
 * Reads and saves one till's receipt printer settings in the store database, lists the spooler's
 * queues, and prints a test receipt. Each database call opens its own short-lived PosDbContext
 * from the stored options, so no context is shared between methods or calls. PrintTestAsync uses
 * the others in order: it checks the queue's status, reads the till through GetAsync, and reads
 * the store's branding through BrandingAsync. It then sends ESC/POS bytes through the raw port or
 * lines through the driver port. Any failure other than cancellation surfaces as a
 * ReceiptPrinterException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Pos.Core.Sales;
using Pos.Core.Settings;
using Pos.Infrastructure.Persistence;

namespace Pos.Infrastructure.Printing;

/// <summary>
/// <see cref="IReceiptPrinterSetup"/> backed by the Windows spooler the
/// shop's receipt printers print through: lists the queues, reads and saves
/// the till's own printer line, and prints a test receipt along the
/// till's print path.
/// </summary>
public sealed class ReceiptPrinterSetup : IReceiptPrinterSetup
{
    /// <summary>The context options, not a DbContext: every call is short.</summary>
    private readonly DbContextOptions<PosDbContext> _options;
    /// <summary>
    /// Picks the Counters row that every read and save filters on.
    /// </summary>
    private readonly int _counterId;
    private readonly IRawPrinterPort _port;
    /// <summary>
    /// May be null; only the WindowsDriver path of PrintTestAsync needs it, and that path throws
    /// when it is missing.
    /// </summary>
    private readonly IDriverReceiptPort? _driver;

    public ReceiptPrinterSetup(
        DbContextOptions<PosDbContext> options,
        int counterId,
        IRawPrinterPort port,
        IDriverReceiptPort? driver = null)
    {
        _options = options;
        _counterId = counterId;
        _port = port;
        _driver = driver;
    }

    /// <summary>
    /// The port's List call is synchronous, so it runs on the thread pool. Each queue's raw status
    /// is mapped to the state shown on screen through ReceiptPrinterMessages.Check.
    /// </summary>
    public Task<IReadOnlyList<InstalledPrinter>> ListPrintersAsync(CancellationToken ct = default) =>
        Task.Run(
            () => (IReadOnlyList<InstalledPrinter>)_port.List()
                .Select(p => new InstalledPrinter(p.Name, p.Port, ReceiptPrinterMessages.Check(p.Name, p.Status).State))
                .ToList(),
            ct);

    public async Task<ReceiptPrinterSettings> GetAsync(CancellationToken ct = default)
    {
        await using var db = new PosDbContext(_options);

        var counter = await db.Counters.AsNoTracking().FirstOrDefaultAsync(x => x.Id == _counterId, ct);

        // A missing counter row still yields settings: for id 7 the name is "Counter 7", with no
        // printer, 80 mm paper and EscPos. A blank stored printer name also reads as no printer.
        return new ReceiptPrinterSettings(
            _counterId,
            counter?.Name ?? $"Counter {_counterId}",
            string.IsNullOrWhiteSpace(counter?.ReceiptPrinter) ? null : counter.ReceiptPrinter,
            counter?.PaperMm ?? 80,
            counter?.ReceiptPrintMethod ?? ReceiptPrintMethod.EscPos);
    }

    public async Task SaveAsync(
        string? printerName,
        int paperMm,
        ReceiptPrintMethod method,
        CancellationToken ct = default)
    {
        // Only 58 and 80 pass, and the check runs before any database work.
        if (paperMm is not (58 or 80))
        {
            throw new ArgumentOutOfRangeException(nameof(paperMm), "Paper is 58 or 80 mm.");
        }

        await using var db = new PosDbContext(_options);

        // This query is tracked so that SaveChangesAsync writes the assignments below. Unlike
        // GetAsync, a missing row is an error here because there is nothing to update.
        var counter = await db.Counters.FirstOrDefaultAsync(x => x.Id == _counterId, ct)
            ?? throw new InvalidOperationException($"Counter {_counterId} isn't set up in the store database.");

        // A blank or whitespace-only name clears the printer; "  Till A " is stored as "Till A".
        counter.ReceiptPrinter = string.IsNullOrWhiteSpace(printerName) ? null : printerName.Trim();
        counter.PaperMm = paperMm;
        counter.ReceiptPrintMethod = method;

        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Prints a test receipt. The queue is checked first, so a printer that
    /// isn't ready is reported in the operator's words; then the store's
    /// header lines and logo are printed by the chosen method.
    /// </summary>
    public async Task PrintTestAsync(
        string printerName,
        int paperMm,
        ReceiptPrintMethod method,
        CancellationToken ct = default)
    {
        // The status is checked before any database read, so a printer that isn't ready fails fast
        // with the operator's message.
        var check = ReceiptPrinterMessages.Check(printerName, _port.Status(printerName));
        if (!check.IsReady)
        {
            throw new ReceiptPrinterException(check.Message);
        }

        // Only the counter name is used from the till settings. The printer, paper and method come
        // from the arguments, so choices that haven't been saved can still be tested.
        var till = await GetAsync(ct);
        // The footer is discarded; the test receipt prints only the header lines and the logo.
        var (lines, _, logo) = await BrandingAsync(ct);

        try
        {
            if (method == ReceiptPrintMethod.WindowsDriver)
            {
                (_driver ?? throw new InvalidOperationException("driver printing isn't available here"))
                    .Print(printerName, "POS test receipt", EscPos.TestLines(lines, till.CounterName, printerName, DateTimeOffset.Now, paperMm, logo), paperMm);
            }
            else
            {
                _port.Send(printerName, "POS test receipt", EscPos.BuildTest(lines, till.CounterName, printerName, DateTimeOffset.Now, paperMm, logo));
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // This also wraps the InvalidOperationException for a missing driver port and keeps
            // the original message; cancellation passes through unchanged.
            throw new ReceiptPrinterException($"The receipt printer \"{printerName}\" refused the test receipt ({ex.Message}).");
        }
    }

    /// <summary>The header lines, the footer, and the logo the store has on file.</summary>
    public async Task<ReceiptBranding> BrandingAsync(CancellationToken ct = default)
    {
        await using var db = new PosDbContext(_options);
        // The first Store row, or null when there is none; Branding accepts null.
        var store = await db.Store.AsNoTracking().FirstOrDefaultAsync(ct);
        return ReceiptHeader.Branding(store);
    }
}
