/*
 * Estimate groups batches by product, lays each product's clamped stock over its batches, and
 * classifies each portion through StateOf, then sorts the rows by days left and by product name.
 * ExpiryReport keeps those rows with the window and date used, and derives its counts from the row
 * states. DaysText and WarnLabel only turn numbers into display text.
 */
using System.Globalization;

namespace Pos.Core.Inventory;

/// <summary>Expiry rows together with the warn window and the day they were computed for.</summary>
public sealed record ExpiryReport(IReadOnlyList<ExpiryRow> Rows, int WarnDays, DateOnly Today)
{
    /// <summary>
    /// Holds no rows and the default DateOnly, so both counts read zero.
    /// </summary>
    public static readonly ExpiryReport Empty = new([], ExpiryRules.DefaultWarnDays, default);

    /// <summary>
    /// Recounted by scanning Rows on every access; nothing is cached.
    /// </summary>
    public int ExpiredCount => Rows.Count(r => r.State == ExpiryState.Expired);

    public int SoonCount => Rows.Count(r => r.State == ExpiryState.Soon);
}

/// <summary>
/// Turns products and their received batches into expiry rows, and formats the
/// texts the expiry report shows.
/// </summary>
public static class ExpiryRules
{
    /// <summary>Warn window default — 30 days.</summary>
    public const int DefaultWarnDays = 30;

    /// <summary>Upper bound on the warn window.</summary>
    public const int MaxWarnDays = 365;

    /// <summary>Warn-window choices, ascending.</summary>
    public static readonly IReadOnlyList<int> WarnOptions = [3, 7, 15, 30, 60, 90];

    /// <summary>
    /// Expand product × batches into report rows. Products with no tracking and no
    /// batches are left out — there is nothing expiry-shaped to say about them.
    /// <para>
    /// On-hand stock is laid over the batches with the latest expiry first. Stock of a
    /// tracked product that the batches cannot cover is reported as one row without a date.
    /// </para>
    /// </summary>
    public static IReadOnlyList<ExpiryRow> Estimate(
        IEnumerable<ExpiryProduct> products, IEnumerable<ExpiryBatch> batches,
        DateOnly today, int warnDays)
    {
        var byProduct = batches.GroupBy(b => b.ProductId)
                               .ToDictionary(g => g.Key, g => g.ToList());
        var rows = new List<ExpiryRow>();
        foreach (var p in products)
        {
            var mine = byProduct.GetValueOrDefault(p.Id) ?? [];
            // Untracked products still get rows when they have batches; a tracked product with no
            // batches falls through to a single undated row.
            if (!p.TrackExpiry && mine.Count == 0) continue;
            // Negative stock is clamped to zero, so such a product gets no rows at all, not even
            // an undated one.
            decimal left = Math.Max(p.Stock, 0);

            // Latest expiry first: on-hand is assumed to be the most recent receipts.
            foreach (var b in mine.OrderByDescending(b => b.Expiry)
                                  .ThenByDescending(b => b.ReceivedAtUtc)
                                  .ThenByDescending(b => b.LineId))
            {
                // Example: stock 10, newest batch received 6, next one 8: the first takes 6
                // leaving 4, the second takes 4, and any older batch gets 0 and is skipped.
                var onHand = Math.Min(b.Received, left);
                left -= onHand;
                if (onHand <= 0) continue;
                // Whole calendar days from today; a negative value means the expiry date has
                // passed.
                int daysLeft = b.Expiry.DayNumber - today.DayNumber;
                rows.Add(new ExpiryRow(p, b, onHand, daysLeft, StateOf(daysLeft, warnDays)));
            }
            // Leftover stock of an untracked product is dropped without a row.
            if (left > 0 && p.TrackExpiry)
                rows.Add(new ExpiryRow(p, null, left, null, ExpiryState.NoDate));
        }
        // No date sinks to the bottom; dated rows read soonest-first.
        return rows.OrderBy(r => r.DaysLeft ?? int.MaxValue)
                   .ThenBy(r => r.Product.Name, StringComparer.CurrentCulture)
                   .ToList();
    }

    /// <summary>
    /// Expiry today (0) counts as soon, not expired; with warnDays 30, 30 days left is soon and 31
    /// is ok.
    /// </summary>
    public static ExpiryState StateOf(int daysLeft, int warnDays) =>
        daysLeft < 0 ? ExpiryState.Expired
        : daysLeft <= warnDays ? ExpiryState.Soon
        : ExpiryState.Ok;

    /// <summary>"Expired 12 days ago" / "No date" — the column reads truthfully either way.</summary>
    public static string DaysText(int? daysLeft) => daysLeft switch
    {
        null => "No date",
        < -1 => $"Expired {-daysLeft.Value} days ago",
        -1 => "Expired yesterday",
        0 => "Expires today",
        1 => "Tomorrow",
        _ => "In " + daysLeft.Value.ToString(CultureInfo.InvariantCulture) + " days",
    };

    /// <summary>"30 days" — the combo label for one window choice.</summary>
    public static string WarnLabel(int days) => days == 1 ? "1 day" : $"{days} days";
}
