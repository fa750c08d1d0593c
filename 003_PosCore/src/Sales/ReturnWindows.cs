/*
 * Defines the return windows a store can choose, their display labels, the day-count test for
 * whether a bill can still be returned, and the matching refusal text. Days are compared as whole
 * calendar days through DayNumber. The special values -1 and 0 are handled before any arithmetic.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Pos.Core.Sales;

/// <summary>The options a store can pick for how long after a sale a return is allowed, in days.
/// -1 means no limit.</summary>
public static class ReturnWindows
{
    /// <summary>-1 allows returns on any bill, however old.</summary>
    public const int NoLimit = -1;
    /// <summary>0 disables returns entirely.</summary>
    public const int NoReturns = 0;
    /// <summary>Same day only: a bill can be returned only on the date it was made on.</summary>
    public const int SameDay = 1;
    /// <summary>
    /// Seven, which is also one of the StoreOptions entries.
    /// </summary>
    public const int DefaultDays = 7;

    /// <summary>Order matters: it's the order the options are offered in.</summary>
    public static readonly IReadOnlyList<(int Days, string Label)> StoreOptions =
    [
        (NoReturns, "No returns"),
        (SameDay, "Same day"),
        (3, "3 days"),
        (7, "7 days"),
        (14, "14 days"),
        (30, "30 days"),
        (NoLimit, "No limit"),
    ];

    /// <summary>
    /// When days isn't in StoreOptions, FirstOrDefault returns the default tuple, whose Label is
    /// null, so the fallback applies: Label(10) gives "10 days".
    /// </summary>
    public static string Label(int days) =>
        StoreOptions.FirstOrDefault(o => o.Days == days).Label ?? $"{days} days";

    /// <summary>Whether a bill dated soldOn can still be returned on today (both calendar days, so
    /// a sale at 23:50 and a return at 00:10 the next day count as a day apart, not ten minutes).
    /// No limit ignores both dates.</summary>
    public static bool Allows(int days, DateOnly soldOn, DateOnly today) => days switch
    {
        NoLimit => true,
        NoReturns => false,
        SameDay => soldOn == today,
        _ => today.DayNumber - soldOn.DayNumber < days,
    };

    /// <summary>A refusal that can go on a receipt: names the reason and what's allowed, not just
    /// "no".</summary>
    public static string Refusal(string category, int days, DateOnly soldOn, DateOnly today)
    {
        // Bill age in whole calendar days: a bill sold on a Monday and refused on the next Monday
        // has an age of 7.
        var age = today.DayNumber - soldOn.DayNumber;
        return days switch
        {
            NoReturns => $"{category}: no returns",
            SameDay => $"{category}: returns on the same day only; this bill is {Age(age)} old",
            _ => $"{category}: returns within {days} days; this bill is {Age(age)} old",
        };
    }

    /// <summary>
    /// Only exactly 1 is singular; 0 reads "0 days".
    /// </summary>
    private static string Age(int days) => days == 1 ? "1 day" : $"{days} days";
}
