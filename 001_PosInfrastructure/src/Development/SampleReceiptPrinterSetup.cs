/*
 * Stands in for the printer-setup screen backend, keeping the chosen printer, paper width and
 * print method in fields. The constructor seeds these choices. SaveAsync overwrites them and
 * counts the saves, and GetAsync reads them back as a settings object. Printers is an editable
 * fixed list. ListPrintersAsync reads it, and PrintTestAsync checks against it before recording a
 * test print.
 */
using Pos.Core.Sales;
using Pos.Core.Settings;
using Pos.Infrastructure.Printing;

namespace Pos.Infrastructure.Development;

/// <summary>Fake setup for local use: a short list, and choices that last until you close.</summary>
public sealed class SampleReceiptPrinterSetup : IReceiptPrinterSetup
{
    /// <summary>
    /// Header lines handed out by BrandingAsync.
    /// </summary>
    public static readonly string[] Header = ["Sample Mart", "Shop 1, Market Road, Example Town", "Tel 000 0000 0000"];

    /// <summary>
    /// May be null, as both the constructor and SaveAsync accept a null printer name.
    /// </summary>
    private string? _printer;
    private int _paper;
    private ReceiptPrintMethod _method;

    public SampleReceiptPrinterSetup(string? printer = "EPSON TM-T82III", int paperMm = 80,
        ReceiptPrintMethod method = ReceiptPrintMethod.EscPos)
    {
        _printer = printer;
        _paper = paperMm;
        _method = method;
    }

    /// <summary>
    /// Mutable so tests can add or change printers; both listing and test printing read it fresh on
    /// each call.
    /// </summary>
    public List<InstalledPrinter> Printers { get; } =
    [
        new("4BARCODE 3B-365B", "USB002", PrinterState.Ready),
        new("EPSON TM-T82III", "USB001", PrinterState.Ready),
        new("HP LaserJet Professional P1102w", "WSD-2ab4beea", PrinterState.Offline),
        new("Microsoft Print to PDF", @"PORTPROMPT:", PrinterState.Ready),
    ];

    /// <summary>
    /// One entry per test print that passed the check, in call order.
    /// </summary>
    public List<(string Printer, int PaperMm, ReceiptPrintMethod Method)> TestPrints { get; } = [];
    /// <summary>
    /// Counts every SaveAsync call, including ones that store unchanged values.
    /// </summary>
    public int Saves { get; private set; }

    /// <summary>
    /// ToList hands back a snapshot, so later edits to Printers don't alter a list already
    /// returned.
    /// </summary>
    public Task<IReadOnlyList<InstalledPrinter>> ListPrintersAsync(CancellationToken ct = default)
        => Task.FromResult<IReadOnlyList<InstalledPrinter>>(Printers.ToList());

    /// <summary>
    /// Always reports settings id 1 and a fixed counter name alongside the current choices.
    /// </summary>
    public Task<ReceiptPrinterSettings> GetAsync(CancellationToken ct = default)
        => Task.FromResult(new ReceiptPrinterSettings(1, "Counter 02", _printer, _paper, _method));

    /// <summary>
    /// Nothing is validated: a name not in Printers, or any width, is stored as given.
    /// </summary>
    public Task SaveAsync(string? printerName, int paperMm, ReceiptPrintMethod method, CancellationToken ct = default)
    {
        _printer = printerName;
        _paper = paperMm;
        _method = method;
        Saves++;
        return Task.CompletedTask;
    }

    public Task PrintTestAsync(string printerName, int paperMm, ReceiptPrintMethod method, CancellationToken ct = default)
    {
        // The same check as the real one, so a test here can't say "printed"
        // for a printer that would be refused at sale time.
        var printer = Printers.FirstOrDefault(p => p.Name == printerName);
        // Name matching is exact and case-sensitive. Only Offline maps to an offline spooler;
        // every other listed state counts as ready. An unknown name gives NotFound and throws
        // before TestPrints changes.
        var check = ReceiptPrinterMessages.Check(printerName,
            printer is null ? new SpoolerStatus(SpoolerState.NotFound, null)
            : printer.State == PrinterState.Offline ? new SpoolerStatus(SpoolerState.Offline, null)
            : new SpoolerStatus(SpoolerState.Ready, null));
        if (!check.IsReady) throw new ReceiptPrinterException(check.Message);

        TestPrints.Add((printerName, paperMm, method));
        return Task.CompletedTask;
    }

    /// <summary>
    /// Set by tests; null means branding carries no logo.
    /// </summary>
    public ReceiptLogo? Logo { get; set; }

    public Task<ReceiptBranding> BrandingAsync(CancellationToken ct = default)
        => Task.FromResult(new ReceiptBranding(Header, null, Logo));
}
