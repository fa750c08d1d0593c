/*
 * Maps a saved printer name and a spooler status read to a PrinterCheck holding the state, the
 * name and the cashier's message.
 */
using Pos.Core.Sales;

namespace Pos.Infrastructure.Printing;

/// <summary>
/// Words for what the receipt printer is doing or wrong with, in terms the cashier sees —
/// the printer's name from Windows (what shows next to it in Printers &amp; scanners), never
/// a driver name.
/// </summary>
public static class ReceiptPrinterMessages
{
    /// <summary>
    /// This is the message any print call throws when the counter has no printer name saved.
    /// </summary>
    public const string NotSetUp = "No receipt printer is set up for this counter.";

    /// <summary>
    /// The one check — used to pick the printer when printing and when the printer button's
    /// light turns on, so the two can't disagree. <paramref name="status"/> is the spooler's
    /// read; null means it couldn't be read, which carries on and lets printing report it.
    /// </summary>
    public static PrinterCheck Check(string name, SpoolerStatus status)
    {
        // Only NotFound, Offline and Problem block printing. A null status or any unlisted state
        // falls to the default arm and counts as Ready, so an unreadable spooler still lets a
        // print be tried.
        return name == null
            ? new PrinterCheck(PrinterState.NotSetUp, null, NotSetUp)
            : status?.State switch
            {
                SpoolerState.NotFound => new PrinterCheck(PrinterState.NotFound, name, $"The receipt printer \"{name}\" isn't installed on this PC."),
                SpoolerState.Offline => new PrinterCheck(PrinterState.Offline, name, $"The receipt printer \"{name}\" is offline. Check that it is on and connected."),
                SpoolerState.Problem => new PrinterCheck(PrinterState.Problem, name, $"The receipt printer \"{name}\" needs attention: {status.Detail}."),
                _ => new PrinterCheck(PrinterState.Ready, name, $"Receipts print on \"{name}\".")
            };
    }
}
