/*
 * The two outcomes of a reprint: the printer name and the print time, or a failure message.
 */
namespace Pos.Core.Sales;

using Pos.Core.Abstractions;

/// <summary>What came of asking for a bill to be reprinted.</summary>
/// <remarks>
/// <see cref="Failed"/> keeps the printer's own one-line reasons - "printer offline"
/// rather than a traceback.
/// </remarks>
public abstract record ReprintResult
{
    /// <summary>
    /// The private constructor keeps the two nested records as the only cases.
    /// </summary>
    private ReprintResult() { }

    /// <summary>The bill reached a receipt printer, and when its record now says so.</summary>
    public sealed record Printed(string PrinterName, DateTime PrintedAtUtc) : ReprintResult;

    public sealed record Failed(string Message) : ReprintResult;
}
