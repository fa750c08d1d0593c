/*
 * Checks a printer by name and sends it ready-made label bytes under a document name.
 */
using Pos.Core.Sales;

namespace Pos.Core.Labels;

/// <summary>Application boundary — no TSPL. Label rendering is another adapter behind this.</summary>
public interface ILabelPort
{
    PrinterCheck Check(string printerName);
    void Send(string printerName, string documentName, byte[] data);
}
