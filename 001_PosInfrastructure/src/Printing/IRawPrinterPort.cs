/*
 * Defines how raw bytes reach a printer's spooler, plus listing printers and checking one
 * printer's status.
 */
namespace Pos.Infrastructure.Printing;

/// <summary>Raw spooler port for printers.</summary>
public interface IRawPrinterPort
{
    SpoolerStatus Status(string printerName);
    IReadOnlyList<SpoolerPrinter> List();
    /// <summary>Sends raw bytes as one spooler job.</summary>
    void Send(string printerName, string documentName, byte[] data);
}

/// <summary>
/// Four distinct conditions a spooler printer can be reported in.
/// </summary>
public enum SpoolerState { Ready, NotFound, Offline, Problem }
