/*
 * Declares what a receipt printer must offer: a readiness check and a single-copy print. The
 * readiness check reports whether it can print and, when it can't, a reason for the cashier. The
 * single-copy print returns the printer's acknowledgement. Multiple copies are built on the
 * single-copy print. Return receipts and free-form documents default to throwing
 * ReceiptPrinterException, so only printers that supply their own versions can print them.
 */
using Pos.Core.Billing;

namespace Pos.Core.Sales;

/// <summary>Whatever goes wrong getting a receipt onto the roll: no printer
/// configured or found, a bad COM port, a print that wouldn't start.</summary>
public sealed class ReceiptPrinterException(string message, Exception? inner = null)
    : Exception(message, inner);

/// <summary>
/// Only the single-copy PrintAsync and CheckAsync need an implementation; the other three members
/// have bodies here.
/// </summary>
public interface IReceiptPrinter
{
    /// <summary>
    /// Print one copy of <paramref name="sale"/> to the configured destination.
    /// Throws <see cref="ReceiptPrinterException"/> on failure.
    ///
    /// Returns the line the printer's acknowledgement reported for the copy,
    /// or "" when there's nothing to say.
    /// </summary>
    Task<string> PrintAsync(Sale sale, CancellationToken ct = default);

    /// <summary>
    /// Whether the printer is ready to take a copy.
    /// </summary>
    Task<PrinterCheck> CheckAsync(CancellationToken ct = default);

    /// <summary>
    /// Print the same receipt <paramref name="copies"/> times, at least once.
    /// Returns the last copy's acknowledgement.
    /// </summary>
    async Task<string> PrintAsync(Sale sale, int copies, CancellationToken ct = default)
    {
        var ack = string.Empty;
        // A copy count below one still prints once, so 0 or -2 makes a single call while 3 makes
        // three. Each copy is awaited before the next starts.
        for (var i = 0; i < Math.Max(1, copies); i++)
            ack = await PrintAsync(sale, ct);
        // Only the last copy's acknowledgement is returned, and earlier ones are overwritten. If
        // any copy throws, the exception leaves the loop and later copies are not printed.
        return ack;
    }

    /// <summary>
    /// Print a return/credit receipt for a refund. Printers that can't
    /// throw <see cref="ReceiptPrinterException"/>.
    /// </summary>
    Task<string> PrintReturnAsync(SaleReturn ret, CancellationToken ct = default)
        => throw new ReceiptPrinterException("This printer can't print return receipts.");

    /// <summary>
    /// Print an arbitrary monospace document. <paramref name="build"/> builds
    /// the text; <paramref name="boldLine"/> is the line printed bold.
    /// Printers that can't throw <see cref="ReceiptPrinterException"/>.
    /// </summary>
    Task<string> PrintDocumentAsync(string documentName,
        Func<IReadOnlyList<string>, int, string> build, string boldLine,
        CancellationToken ct = default)
        => throw new ReceiptPrinterException("This printer can't print documents.");
}
