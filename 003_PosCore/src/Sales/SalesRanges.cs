/*
 * Resolves a sales range to local days and then to UTC bounds, and cleans bill and return search
 * text. Bounds gets its days from Days using now's local date, and ReturnTerm reuses BillTerm for
 * its digits.
 */
using System.Linq;

namespace Pos.Core.Sales;

/// <summary>Date ranges the sales screens run over. All of it is pure — the clock and the day are
/// arguments, so it tests without either.</summary>
public static class SalesRanges
{
    /// <summary>Resolve a range to its UTC bounds; <paramref name="now"/> carries the shop's zone,
    /// so the day buckets in local hours. A custom range reads its picked days, inclusive on both
    /// ends; without picks it shows the current day.</summary>
    public static (DateTime FromUtc, DateTime ToUtc) Bounds(
        SalesRange range, DateTimeOffset now,
        DateOnly? day = null, DateOnly? to = null)
    {
        // Local midnight of d at now's offset; at +05:30 it falls at 18:30 UTC on the day before.
        DateTime Utc(DateOnly d) => new DateTimeOffset(d.ToDateTime(TimeOnly.MinValue), now.Offset).UtcDateTime;

        // All returns early because AddDays(1) on its DateOnly.MaxValue end would throw.
        if (range == SalesRange.All) return (DateTime.MinValue, DateTime.MaxValue);
        var (from, thruDay) = Days(range, DateOnly.FromDateTime(now.DateTime), day, to);
        // The end is local midnight of the day after the last day, so Last7Days ends at tomorrow's
        // start.
        return (Utc(from), Utc(thruDay.AddDays(1)));
    }

    /// <summary>The range's days (local), <c>To</c> inclusive. <see cref="SalesRange.All"/> spans every day;
    /// a custom range takes its picked days, inclusive on both ends.</summary>
    public static (DateOnly From, DateOnly To) Days(
        SalesRange range, DateOnly today, DateOnly? day = null, DateOnly? to = null)
    {
        // A custom range with only day picked covers that one day, and with no picks it covers
        // today; unlisted ranges also give today.
        var (from, thruDay) = range switch
        {
            SalesRange.Yesterday => (today.AddDays(-1), today.AddDays(-1)),
            SalesRange.Last7Days => (today.AddDays(-6), today),
            SalesRange.Last30Days => (today.AddDays(-29), today),
            SalesRange.Day => (day ?? today, to ?? day ?? today),
            SalesRange.All => (DateOnly.MinValue, DateOnly.MaxValue),
            _ => (today, today),
        };
        // Picks given in reverse are swapped, so From never comes after To.
        return from <= thruDay ? (from, thruDay) : (thruDay, from);
    }

    /// <summary>Normalize a bill search: keeps only digits and dashes, so "#27" → "27".</summary>
    public static string BillTerm(string? text) =>
        new((text ?? string.Empty).Where(c => char.IsAsciiDigit(c) || c == '-').ToArray());

    /// <summary>Return lookup: "R3" finds the credit note against bill 3. Returns the normalized
    /// "R&lt;id&gt;", or null when the text isn't a return search.</summary>
    public static string? ReturnTerm(string? text)
    {
        var trimmed = (text ?? string.Empty).Trim().TrimStart('#');
        // A lone R, or text not starting with R, is not a return search.
        if (trimmed.Length <= 1 || trimmed[0] is not ('R' or 'r')) return null;
        var digits = BillTerm(trimmed[1..]);
        // "r#3" gives "R3", while "Rx" has no digits left and gives null.
        return digits.Length > 0 ? "R" + digits : null;
    }
}
