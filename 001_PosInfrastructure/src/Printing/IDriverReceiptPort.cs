/*
 * Defines a single call that prints receipt lines as a named document on a named printer.
 */
using Pos.Core.Sales;

namespace Pos.Infrastructure.Printing;

/// <summary>Prints receipt text through the printer driver.</summary>
public interface IDriverReceiptPort
{
    void Print(string printerName, string documentName, IReadOnlyList<ReceiptLine> lines, int paperMm);
}
