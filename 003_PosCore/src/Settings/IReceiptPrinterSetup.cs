namespace Pos.Core.Settings;

/// <summary>Everything the printer screen reads or writes — nothing here sees the OS device list or the ESC/POS
/// bytes, so a headless test drives the whole setup with a fake behind the implementation.</summary>
public interface IReceiptPrinterSetup
{
    /// <summary>Every printer the OS reports, in its own order.</summary>
    Task<IReadOnlyList<InstalledPrinter>> ListPrintersAsync(CancellationToken ct = default);

    /// <summary>Stored values as-is.</summary>
    Task<ReceiptPrinterSettings> GetAsync(CancellationToken ct = default);

    /// <summary>One audit entry for the change, and none when nothing changed.</summary>
    Task SaveAsync(string printerName, int paperMm, ReceiptPrintMethod method, CancellationToken ct = default);

    /// <summary>A short test sheet through the exact write a real receipt uses (ESC/POS raw bytes or the
    /// driver's spooler, chosen by `method`).</summary>
    Task PrintTestAsync(string printerName, int paperMm, ReceiptPrintMethod method, CancellationToken ct = default);

    /// <summary>The till's receipt header and footer text.</summary>
    Task<ReceiptBranding> BrandingAsync(CancellationToken ct = default);
}
