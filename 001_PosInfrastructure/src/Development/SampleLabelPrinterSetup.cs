/*
 * Stands in for label printer setup in design mode. It lists a fixed set of installed printers and
 * keeps one settings record pinned to counter 1. Test prints run the readiness check in
 * LabelPrinterMessages against the listed printer states and are recorded only when they pass.
 */
using Pos.Core.Sales;
using Pos.Core.Settings;
using Pos.Infrastructure.Printing;

namespace Pos.Infrastructure.Development;

/// <summary>
/// In-memory <see cref="ILabelPrinterSetup"/> for the design-mode Settings
/// screen. The label printers are ready; the laser printer is
/// <see cref="PrinterState.Offline"/>.
/// <see cref="TestPrints"/> keeps what Test print was handed.
/// </summary>
public sealed class SampleLabelPrinterSetup : ILabelPrinterSetup
{
    public SampleLabelPrinterSetup(string printer = "Zebra ZD220", string sizeId = "50x30", bool showStoreName = true)
    {
        // The label language is derived from the printer name through LabelRules.
        _settings = new LabelPrinterSettings(1, "Counter 02", printer, sizeId,
            showStoreName, LabelRules.LanguageFor(printer), 0, 0);
        // ListPrintersAsync returns a copy, so later changes to this list show on the next call
        // but not in lists already returned.
        Printers =
        [
            new InstalledPrinter("Zebra ZD220", "USB003", PrinterState.Ready),
            new InstalledPrinter("4BARCODE 3B-365B", "USB002", PrinterState.Ready),
            new InstalledPrinter("EPSON TM-T82III", "USB001", PrinterState.Ready),
            new InstalledPrinter("HP LaserJet Professional P1102w", "WSD-2ab4beea", PrinterState.Offline),
        ];
        TestPrints = [];
    }

    public List<InstalledPrinter> Printers { get; }
    public List<LabelPrinterSettings> TestPrints { get; }

    private LabelPrinterSettings _settings;
    public int Saves { get; private set; }

    public Task<IReadOnlyList<InstalledPrinter>> ListPrintersAsync(CancellationToken ct = default)
        => Task.FromResult<IReadOnlyList<InstalledPrinter>>(Printers.ToList());

    public Task<LabelPrinterSettings> GetAsync(CancellationToken ct = default) => Task.FromResult(_settings);

    public Task<string> StoreNameAsync(CancellationToken ct = default) => Task.FromResult("Greenfield Store");

    public Task SaveAsync(LabelPrinterSettings settings, CancellationToken ct = default)
    {
        // Forces the counter back to 1 and "Counter 02" whatever the caller passed.
        _settings = settings with { CounterId = 1, CounterName = "Counter 02" };
        Saves++;
        return Task.CompletedTask;
    }

    public Task PrintTestAsync(LabelPrinterSettings settings, CancellationToken ct = default)
    {
        // The same readiness check the real service runs, against the printers
        // listed above.
        var state = Printers.FirstOrDefault(p => p.Name == settings.PrinterName)?.State;
        // A name not in the list maps to NotFound, Offline maps to Offline, and any other state to
        // Ready; the HP LaserJet therefore fails the check.
        var status = state is null ? new SpoolerStatus(SpoolerState.NotFound)
            : state == PrinterState.Offline ? new SpoolerStatus(SpoolerState.Offline)
            : new SpoolerStatus(SpoolerState.Ready);
        var check = LabelPrinterMessages.Check(settings.PrinterName, status);
        // A failed check throws ReceiptPrinterException with the check's message and records
        // nothing.
        if (!check.IsReady)
        {
            throw new ReceiptPrinterException(check.Message);
        }
        TestPrints.Add(settings);
        return Task.CompletedTask;
    }
}
