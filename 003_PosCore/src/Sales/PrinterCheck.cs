/*
 * Pairs printer state with its name and a message shown unchanged.
 */
namespace Pos.Core.Sales;

/// <summary>The printer's current answer; <see cref="Message"/> is shown as-is.</summary>
public sealed record PrinterCheck(PrinterState State, string? PrinterName, string Message)
{
    public bool IsReady => State == PrinterState.Ready;
}
