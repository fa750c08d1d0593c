/*
 * Gives label printing the raw spooler port: status reads are worded by LabelPrinterMessages, and
 * label bytes go to the spooler unchanged.
 */
using Pos.Core.Labels;
using Pos.Core.Sales;

namespace Pos.Infrastructure.Printing;

/// <summary>
/// Label printing through the Windows spooler: the raw-spooler writer and the label
/// printer checks. Knows nothing about EF or counters.
/// </summary>
public sealed class SpoolerLabelPort : ILabelPort
{
    private readonly IRawPrinterPort _port;

    public SpoolerLabelPort(IRawPrinterPort port)
    {
        _port = port;
    }

    public PrinterCheck Check(string printerName)
    {
        return LabelPrinterMessages.Check(printerName, _port.Status(printerName));
    }

    public void Send(string printerName, string documentName, byte[] data)
    {
        _port.Send(printerName, documentName, data);
    }
}
