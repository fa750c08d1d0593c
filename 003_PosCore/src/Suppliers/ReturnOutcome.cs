/*
 * Save result: Done with the saved return, or Refused with a message.
 */
namespace Pos.Core.Suppliers;

/// <summary>Result of a return save. Refusals come back as data — never exceptions — and nothing is written on Refused.</summary>
public abstract record ReturnOutcome
{
    /// <summary>
    /// The private constructor keeps Done and Refused the only cases.
    /// </summary>
    private ReturnOutcome() { }

    /// <summary>Saved.</summary>
    public sealed record Done(SupplierReturn Return) : ReturnOutcome;

    /// <summary>Plain-language reason, ready for the cashier.</summary>
    public sealed record Refused(string Message) : ReturnOutcome;
}
