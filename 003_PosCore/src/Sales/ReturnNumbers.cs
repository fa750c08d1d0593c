/*
 * Formats printed return numbers from a counter number and a sequence.
 */
namespace Pos.Core.Sales;

/// <summary>Return numbers share the bill's counter#-sequence scheme with an R prefix, so a
/// printed return is unmistakably told apart from the sale it refunds.</summary>
public static class ReturnNumbers
{
    /// <summary>
    /// Puts R in front of BillNumbers.Format's result and changes nothing else.
    /// </summary>
    public static string Format(int counterNumber, long sequence)
        => "R" + BillNumbers.Format(counterNumber, sequence);
}
