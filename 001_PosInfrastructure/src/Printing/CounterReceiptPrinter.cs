/*
 * Each print call reads this counter's row and the store row fresh, checks the chosen printer
 * against the spooler, then renders either ESC/POS bytes for the raw port or text lines for the
 * driver port. A missing or not-ready printer, and any failure while sending, comes out as a
 * ReceiptPrinterException with a cashier-readable message. Cancellation passes through unchanged.
 * A successful print returns the trimmed printer name it used.
 */
using Microsoft.EntityFrameworkCore;
using Pos.Core.Sales;
using Pos.Core.Settings;
using Pos.Infrastructure.Persistence;

namespace Pos.Infrastructure.Printing;

/// <summary>
/// Prints receipts at one counter, raw over the Windows print spooler: builds ESC/POS bytes
/// with the live store settings and sends them to the printer this counter is set to print
/// to. Knows nothing about Windows itself — that's <see cref="IRawPrinterPort"/>.
/// </summary>
public sealed class CounterReceiptPrinter : IReceiptPrinter
{
    /// <summary>
    /// These are options, not a context: each read builds and disposes its own PosDbContext, so no
    /// connection stays open between prints.
    /// </summary>
    private readonly DbContextOptions<PosDbContext> _options;
    private readonly int _counterId;
    private readonly IRawPrinterPort _port;
    /// <summary>
    /// This may be null, which only matters for the WindowsDriver method: the print call then throws
    /// InvalidOperationException, and the catch turns it into a ReceiptPrinterException.
    /// </summary>
    private readonly IDriverReceiptPort _driver;

    /// <param name="port">
    /// The raw spooler writer. 
    /// </param>
    /// <param name="driver">
    /// Normal Windows printing — the printer's
    /// own driver renders the slip, so fonts and cutting work everywhere, not just on a
    /// thermal roll.
    /// </param>
    public CounterReceiptPrinter(DbContextOptions<PosDbContext> options, int counterId, IRawPrinterPort port, IDriverReceiptPort driver = null)
    {
        _options = options;
        _counterId = counterId;
        _port = port;
        _driver = driver;
    }

    public async Task<PrinterCheck> CheckAsync(CancellationToken ct = default)
    {
        var (name, _, _, _) = await SettingsAsync(ct);
        return Check(name);
    }

    public async Task<string> PrintAsync(Sale sale, CancellationToken ct = default)
    {
        // Settings are re-read on every print, so a printer or paper change saved elsewhere
        // applies to the next receipt.
        var (name, width, branding, method) = await SettingsAsync(ct);
        var (header, footer, logo) = branding;
        // The check runs before anything is sent, so a missing or offline printer gives the same
        // message as the printer button.
        var check = Check(name);
        if (!check.IsReady)
        {
            throw new ReceiptPrinterException(check.Message);
        }

        // CreatedAtUtc is stamped as UTC first; with Unspecified kind, DateTimeOffset would take
        // it as local time and ToLocalTime would not shift it.
        var at = new DateTimeOffset(DateTime.SpecifyKind(sale.CreatedAtUtc, DateTimeKind.Utc)).ToLocalTime();
        // Only sale receipts read the border setting.
        var borders = await BordersAsync(ct);
        try
        {
            // The driver gets text lines plus the paper width to lay out, while the spooler gets
            // ready-built ESC/POS bytes.
            if (method == ReceiptPrintMethod.WindowsDriver)
            {
                (_driver ?? throw new InvalidOperationException("driver printing isn't available here")).Print(name, $"Receipt {sale.BillNo}", EscPos.Lines(header, sale, at, width, footer, logo, borders), width);
            }
            else
            {
                _port.Send(name, $"Receipt {sale.BillNo}", EscPos.Build(header, sale, at, width, footer, logo, borders));
            }
        }
        catch (Exception x) when (x is not OperationCanceledException)
        {
            // Port and driver failures, including the missing-driver exception, are rewrapped with
            // the printer's name.
            throw new ReceiptPrinterException($"The receipt printer \"{name}\" refused the receipt ({x.Message}).");
        }

        return name;
    }

    public async Task<string> PrintReturnAsync(SaleReturn ret, CancellationToken ct = default)
    {
        var (name, width, branding, method) = await SettingsAsync(ct);
        // Return slips use the header and logo but no footer and no border setting.
        var (header, _, logo) = branding;
        var check = Check(name);
        if (!check.IsReady)
        {
            throw new ReceiptPrinterException(check.Message);
        }

        var at = new DateTimeOffset(DateTime.SpecifyKind(ret.CreatedAtUtc, DateTimeKind.Utc)).ToLocalTime();
        try
        {
            if (method == ReceiptPrintMethod.WindowsDriver)
            {
                (_driver ?? throw new InvalidOperationException("driver printing isn't available here")).Print(name, $"Return {ret.ReturnNo}", EscPos.ReturnLines(header, ret, at, width, logo), width);
            }
            else
            {
                _port.Send(name, $"Return {ret.ReturnNo}", EscPos.BuildReturn(header, ret, at, width, logo));
            }
        }
        catch (Exception x) when (x is not OperationCanceledException)
        {
            throw new ReceiptPrinterException($"The receipt printer \"{name}\" refused the return receipt ({x.Message}).");
        }

        return name;
    }

    /// <summary>
    /// The caller's build function gets the store header lines and the paper width in millimetres,
    /// and returns the whole slip as text.
    /// </summary>
    public async Task<string> PrintDocumentAsync(string documentName, Func<IReadOnlyList<string>, int, string> build, string boldLine, CancellationToken ct = default)
    {
        var (name, width, branding, method) = await SettingsAsync(ct);
        var check = Check(name);
        if (!check.IsReady)
        {
            throw new ReceiptPrinterException(check.Message);
        }

        var header = branding.Header;
        var text = build(header, width);
        try
        {
            if (method == ReceiptPrintMethod.WindowsDriver)
            {
                (_driver ?? throw new InvalidOperationException("driver printing isn't available here")).Print(name, documentName, EscPos.DocumentLines(text, header, boldLine), width);
            }
            else
            {
                _port.Send(name, documentName, EscPos.BuildDocument(text, header, boldLine, width));
            }
        }
        catch (Exception x) when (x is not OperationCanceledException)
        {
            throw new ReceiptPrinterException($"The receipt printer \"{name}\" refused the {documentName} ({x.Message}).");
        }

        return name;
    }

    private PrinterCheck Check(string name)
    {
        // With no printer name the spooler is never queried, and the check reports NotSetUp.
        return ReceiptPrinterMessages.Check(name, name == null ? null : _port.Status(name));
    }

    private async Task<bool> BordersAsync(CancellationToken ct)
    {
        var db = new PosDbContext(_options);
        try
        {
            // Projecting ReceiptBorders as nullable means a missing store row falls back to true
            // (borders on).
            return await db.Store.AsNoTracking().Select(s => (bool?)s.ReceiptBorders).FirstOrDefaultAsync(ct) ?? true;
        }
        finally
        {
            await db.DisposeAsync();
        }
    }

    /// <summary>
    /// One context reads both rows. If the counter row is missing or its fields are null, the
    /// defaults are no printer, 80 mm paper and the spooler method.
    /// </summary>
    private async Task<(string Name, int PaperMm, ReceiptBranding Branding, ReceiptPrintMethod Method)> SettingsAsync(CancellationToken ct)
    {
        var db = new PosDbContext(_options);
        try
        {
            var counter = await db.Counters.AsNoTracking().FirstOrDefaultAsync(c => c.Id == _counterId, ct);
            var store = await db.Store.AsNoTracking().FirstOrDefaultAsync(ct);
            var branding = ReceiptHeader.Branding(store);
            // A blank or whitespace-only name becomes null so the check reports NotSetUp;
            // otherwise it is trimmed before it reaches the spooler.
            var printer = string.IsNullOrWhiteSpace(counter?.ReceiptPrinter) ? null : counter.ReceiptPrinter.Trim();
            return (printer, counter?.PaperMm ?? 80, branding, counter?.ReceiptPrintMethod ?? ReceiptPrintMethod.WindowsDriver);
        }
        finally
        {
            await db.DisposeAsync();
        }
    }
}
