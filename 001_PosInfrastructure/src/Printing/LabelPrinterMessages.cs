using Pos.Core.Sales;

namespace Pos.Infrastructure.Printing;

/// <summary>
/// What a label printer check says, in one sentence — so everywhere a label
/// printer is checked says the same plain thing, here once.
/// </summary>
public static class LabelPrinterMessages
{
    /// <summary>Checks a label printer's status and describes it in one plain sentence.</summary>
    public static PrinterCheck Check(string? name, SpoolerStatus? status) => (name, status?.State) switch
    {
        (null, _) => new(PrinterState.NotSetUp, null,
            "No label printer is set up for this counter."),
        (_, SpoolerState.NotFound) => new(PrinterState.NotFound, name,
            $"The label printer \"{name}\" isn't installed on this PC."),
        (_, SpoolerState.Offline) => new(PrinterState.Offline, name,
            $"The label printer \"{name}\" is offline. Check that it is on and connected."),
        (_, SpoolerState.Problem) => new(PrinterState.Problem, name,
            $"The label printer \"{name}\" needs attention: {status!.Detail}."),
        _ => new(PrinterState.Ready, name,
            $"Labels print on \"{name}\"."),
    };
}
