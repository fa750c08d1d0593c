/*
 * Serves the label printer setup screen. It lists installed printers, reads and saves the chosen
 * settings, and gives the store name for the preview. It also prints a test label from the given
 * settings, so a test can run before saving.
 */
namespace Pos.Core.Settings;

/// <summary>The shop prints its own barcodes on label stock, and this screen is where that printer, its sheet
/// and its mode are chosen.</summary>
public interface ILabelPrinterSetup
{
    /// <summary>
    /// Lists the installed printers for the picker.
    /// </summary>
    Task<IReadOnlyList<InstalledPrinter>> ListPrintersAsync(CancellationToken ct = default);

    /// <summary>Settings for the screen.</summary>
    Task<LabelPrinterSettings> GetAsync(CancellationToken ct = default);

    /// <summary>The store name under the logo preview, for the caller to bind.</summary>
    Task<string> StoreNameAsync(CancellationToken ct = default);

    /// <summary>One audit entry; unchanged values record nothing.</summary>
    Task SaveAsync(LabelPrinterSettings settings, CancellationToken ct = default);

    /// <summary>Prints one test label with the given settings.</summary>
    Task PrintTestAsync(LabelPrinterSettings settings, CancellationToken ct = default);
}
