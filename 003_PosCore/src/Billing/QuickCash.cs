/*
 * Turns a bill total into up to three round cash amounts the cashier can tap. Each amount is the
 * next multiple of a note above the bill. Exact separately rounds the bill up to whole rupees.
 */
namespace Pos.Core.Billing;

/// <summary>How the till guesses "the customer gave this" — buttons the cashier taps instead of typing when the
/// note is round. One place, not once each in the till and the till-shift screen.</summary>
public static class QuickCash
{
    /// <summary>How many suggestions to show — "least amount of buttons ... not much crowded".</summary>
    public const int Count = 3;

    /// <summary>What to offer for a bill of <paramref name="total"/>, in Rs — small notes while the bill is small,
    /// larger ones as it grows, never above 9,999,999. Callers put the exact amount first themselves.</summary>
    public static IReadOnlyList<decimal> Suggest(decimal total)
    {
        if (total <= 0) return [];
        // Below Rs 1,000 the list starts at 100, so a 350 bill gets 400, 500 and 1,000.
        decimal[] notes = total < 1000
            ? [100, 500, 1000, 5000, 10000]
            : [500, 1000, 5000, 10000, 20000, 50000, 100000];
        List<decimal> picks = [];
        foreach (decimal note in notes)
        {
            // For a bill of 9,000: the 500 note gives 9,500 and 1,000 gives 10,000. The 5,000 and
            // 10,000 notes repeat 10,000 and are skipped, so 20,000 fills the third slot.
            decimal next = (Math.Floor(total / note) + 1) * note;   // just past the bill — never the bill itself
            // Bills near the 9,999,999 ceiling can get fewer than three picks, or none.
            if (!picks.Contains(next) && next <= Money.MaxAmount) picks.Add(next);
            if (picks.Count == Count) break;
        }
        return picks;
    }

    /// <summary>The exact bill, rounded up to whole rupees — "Rs 120" from a 119.58 bill; a whole bill stays
    /// as it is.</summary>
    public static decimal Exact(decimal total) => Math.Ceiling(total);
}
