/*
 * Generates a week of sample bills for the design-mode app from the sample catalogue. Build lays
 * down today first: one bill from the SampleHistory lines, then each DesignBills row, filled by
 * Pick with items whose prices add up exactly to its total. It then adds random bills stepping
 * back through the morning until TodayBills is reached, and 30 to 44 random bills for each of the
 * six days before. One Random with a fixed seed drives every random choice, so the same catalogue
 * and date give the same history as long as the calls stay in this order. The Id counter and the
 * descending bill numbers run across all days.
 */
using Pos.Core.Catalog;
using Pos.Core.Sales;

namespace Pos.Infrastructure.Development;

/// <summary>
/// Generated sales history for the design-mode app: the bills for today and
/// for the six days before it, built from the sample catalogue.
/// </summary>
public static class SampleSalesHistory
{
    /// <summary>Bills generated for today.</summary>
    public const int TodayBills = 48;

    /// <summary>
    /// Builds today's bills (the sample receipt, the design bills and random
    /// ones filling the morning) and a few dozen random bills for each of the
    /// six days before.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<Sale> Build(SampleCatalog catalog, System.DateTimeOffset now)
    {
        // Total charged on the sample receipt bill; Bill records any gap below the line sum as
        // Discount.
        const int sampleBillTotal = 11100;
        // Blocks on the catalogue call because Build itself is synchronous.
        var all = catalog.ListAsync().GetAwaiter().GetResult();
        // ToDictionary throws on duplicate product names; the sample receipt lines are looked up
        // here by name.
        var byName = all.ToDictionary(p => p.Name);

        var products = all
            .Where(p => p.CategoryName != "Clothing").ToList();
        // Midnight of now's date in now's own offset; At adds to it and converts to UTC, so At(0,
        // 14, 32) at +05:30 gives 09:02 UTC.
        var day = new DateTimeOffset(now.Year, now.Month, now.Day, 0, 0, 0, now.Offset);
        var bills = new List<Sale>();
        long id = 1;
        DateTime At(int dayOffset, int hour, int minute) => day.AddDays(dayOffset).AddHours(hour).AddMinutes(minute).UtcDateTime;
        // Ids rise in the order bills are added, and every bill number divisible by 5 goes to
        // Cashier Two.
        Sale Bill(long seq, DateTime at, IEnumerable<(ProductListItem Product, int Qty)> lines, decimal? total = null, decimal? cash = null)
        {
            var sale = new Sale
            {
                Id = id++,
                BillNo = BillNumbers.Format(SampleHistory.CounterNumber, seq),
                CounterId = 1,
                Cashier = seq % 5 == 0 ? "Cashier Two" : "Cashier One",
                CreatedAtUtc = at,
                ReceiptPrintedAtUtc = at,
                Lines = [.. lines.Select(l
                    => new SaleLine { ProductId = l.Product.Id, NameSnapshot = l.Product.Name, UnitPrice = l.Product.Price, Qty = l.Qty, Amount = l.Product.Price * l.Qty })],
            };
            // With no total given, Total equals Subtotal and Discount is zero.
            sale.Subtotal = sale.Lines.Sum(l => l.Amount);
            sale.Total = total ?? sale.Subtotal;
            sale.Discount = sale.Subtotal - sale.Total;
            // Default cash rounds the total up to the next 100: a total of 1234 gets 1300 and
            // change 66, while 1200 gets exactly 1200.
            sale.CashReceived = cash ?? Math.Ceiling(sale.Total / 100) * 100;
            sale.Change = sale.CashReceived - sale.Total;
            return sale;
        }

        // Bill 18342 at 14:32 sits one number above, and later than, the newest design bill.
        bills.Add(Bill(18342, At(0, 14, 32), SampleHistory.BillLines.Select(l => (byName[l.Item1], l.Item2)), sampleBillTotal, SampleHistory.BillCash));

        // The design bills ring up exactly their totals.
        foreach (var (bill, hour, minute, items, total, cash) in DesignBills)
        {
            // Pick's lines sum to exactly total, so these bills carry no discount.
            bills.Add(Bill(bill, At(0, hour, minute), Pick(products, items, total), total, cash));
        }

        var random = new Random(18342);
        // The last DesignBills row is 18330, so random bills count down from 18329.
        var next = DesignBills[^1].Bill - 1;                  // back from the earliest design bill
        // 691 minutes is 11:31, the earliest design bill's time; each random bill is 5 to 8
        // minutes earlier.
        var clock = 691;
        // The 13 fixed bills leave 35 random ones, which reach back at most 280 minutes, to 06:51,
        // so they stay on today.
        while (bills.Count < TodayBills)
        {
            clock -= 5 + random.Next(4);
            bills.Add(Bill(next--, At(0, clock / 60, clock % 60), RandomLines(products, random)));
        }
        for (var i = -1; i >= -6; i--)
        {
            // Each earlier day starts at 21:00 (1260) and steps back 12 to 19 minutes; even 44
            // bills at 19 minutes end at 07:04, within the day.
            var n = 30 + random.Next(15);
            var time = 1260;
            for (var t = 0; t < n; t++)
            {
                time -= 12 + random.Next(8);
                bills.Add(Bill(next--, At(i, time / 60, time % 60), RandomLines(products, random)));
            }
        }
        return bills;
    }

    /// <summary>
    /// Shuffles by random sort keys, then takes 1 to 6 distinct products at quantity 1 to 3 each.
    /// </summary>
    private static List<(ProductListItem Product, int Qty)> RandomLines(IReadOnlyList<ProductListItem> products, Random random)
        => products.OrderBy(_ => random.Next()).Take(1 + random.Next(6)).Select(p => (p, 1 + random.Next(3))).ToList();

    /// <summary>
    /// Finds <paramref name="items"/> items from <paramref name="products"/>
    /// whose prices add up to exactly <paramref name="total"/>.
    /// </summary>
    private static IEnumerable<(ProductListItem Product, int Qty)> Pick(IReadOnlyList<ProductListItem> products, int items, decimal total)
    {
        // Depth-first search over products sorted from dearest to cheapest; a product can repeat
        // because the recursion restarts at the same index.
        var sorted = products.OrderByDescending(p => p.Price).ToList();
        var cheapest = sorted[^1].Price;
        var chosen = new List<int>();
        // Shared by every level of the recursion; once it is used up every loop stops and the
        // search fails.
        var budget = 500_000;   // a hard ceiling on the search
        bool Fill(int start, int left, decimal remainder)
        {
            if (left == 0)
            {
                return remainder == 0;
            }
            for (var i = start; i < sorted.Count && --budget > 0; i++)
            {
                var price = sorted[i].Price;
                if (price * left < remainder)        // can't cover what's left, even at this price
                {
                    return false;                    // and prices only get lower from here
                }
                // Takes the product only if the remainder can still hold left - 1 of the cheapest
                // items.
                if (price <= remainder && cheapest * (left - 1) <= remainder - price)
                {
                    chosen.Add(i);
                    if (Fill(i, left - 1, remainder - price))
                    {
                        return true;
                    }
                    // Backtracks by dropping this pick before trying the next cheaper product.
                    chosen.RemoveAt(chosen.Count - 1);
                }
            }
            return false;
        }
        if (!Fill(0, items, total))
        {
            throw new InvalidOperationException($"No sample lines make {items} items for {total}.");
        }
        // Chosen indices never decrease, and grouping turns repeats into quantities: [3, 3, 7]
        // becomes (sorted[3], 2) and (sorted[7], 1).
        return chosen
            .GroupBy(i => i)
            .Select(g => (sorted[g.Key], g.Count()));
    }

    /// <summary>
    /// Newest first: Build takes the last row as the earliest bill, and each row's cash is at least
    /// its total.
    /// </summary>
    public static readonly IReadOnlyList<(long Bill, int Hour, int Minute, int Items, decimal Total, decimal Cash)> DesignBills =
    [
        (18341, 14, 21, 3, 670m, 1000m),
        (18340, 14, 14, 7, 2455m, 3000m),
        (18339, 13, 58, 1, 200m, 200m),
        (18338, 13, 47, 12, 6320m, 6500m),
        (18337, 13, 30, 5, 1390m, 1500m),
        (18336, 13, 12, 2, 480m, 500m),
        (18335, 12, 55, 9, 4870m, 5000m),
        (18334, 12, 41, 4, 1150m, 1200m),
        (18333, 12, 20, 6, 3035m, 3100m),
        (18332, 12, 2, 2, 560m, 1000m),
        (18331, 11, 48, 15, 8940m, 10000m),
        (18330, 11, 31, 3, 945m, 1000m),
    ];
}
