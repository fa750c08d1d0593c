/*
 * Defines fixed demo data for a point-of-sale shop and merges it into one time-ordered stock
 * ledger. Adjustments are dated relative to the design moment through T, while each bill line
 * becomes a Sold movement stamped at DesignNow with its quantity negated. AllOldestFirst
 * concatenates both lists and sorts by time; the sort is stable, so the sold lines, which share
 * one timestamp, keep their BillLines order. Every member is static and read-only. The bill
 * number, counter and next sequence must be changed together.
 */
using Pos.Core.Inventory;

namespace Pos.Infrastructure.Development;

/// <summary>
/// The single source of truth for the demo data layered over an empty shop by
/// "Enable design mode" — what makes the Receipts and Stock pages worth opening.
///
/// A handful of things have to agree:
///   • the bill number, made of the counter and its sequence;
///   • the counter the next bill reads from — without it the next real sale would
///     re-issue a number already on file; and
///   • one movement per unit the bill sold, so what the Stock page shows and what the
///     Receipts page totals are two views of the same quantities sold.
/// </summary>
public static class SampleHistory
{
    /// <summary>Now. Two days ago lands on Mon 09 Nov.</summary>
    public static readonly DateTimeOffset DesignNow = new(2026, 11, 11, 14, 32, 0, TimeSpan.FromHours(5));
    /// <summary>
    /// Each cashier pairs a display name with a four-digit PIN kept as a string, so a PIN with
    /// leading zeros would keep them.
    /// </summary>
    public static readonly IReadOnlyList<(string Name, string Pin)> Cashiers = [("Ayesha Khan", "1234"), ("Bilal Ahmed", "5678")];

    /// <summary>The sample bill's number: counter 02, sequence 018342. The next real bill
    /// continues from <see cref="NextBillSeq"/>.</summary>
    public const string BillNo = "02-018342";
    /// <summary>
    /// Must match the "02" prefix of BillNo.
    /// </summary>
    public const int CounterNumber = 2;
    /// <summary>
    /// Equals the sample bill's sequence plus one (18342 + 1 = 18343), so the first real sale on
    /// this counter gets a number not already on file.
    /// </summary>
    public const long NextBillSeq = 18343;

    /// <summary>
    /// Builds a time on the same calendar day and +5 offset as DesignNow, then shifts it by whole
    /// days. For example, T(-1, 20, 15) is the previous day at 20:15. Same-day entries such as T(0,
    /// 9, 40) fall before DesignNow's 14:32, so they sort ahead of the sold lines.
    /// </summary>
    private static DateTimeOffset T(int dayOffset, int hour, int minute)
        => new DateTimeOffset(2026, 11, 11, hour, minute, 0, TimeSpan.FromHours(5)).AddDays(dayOffset);

    /// <summary>
    /// Delta is signed: positive adds to on-hand stock and negative removes it. Sold movements
    /// built from BillLines carry no Reason or Note.
    /// </summary>
    public sealed record Movement(DateTimeOffset At, string Product, MovementKind Kind, decimal Delta, string? Reason, string? Note);

    /// <summary>The bill's lines, as sold stock (negative deltas).</summary>
    public static readonly IReadOnlyList<(string Product, int Qty)> BillLines =
    [
        ("Dalda Cooking Oil 5 L", 1),
        ("Tapal Danedar 950 g", 1),
        ("Super Kernel Basmati 5 kg", 1),
        ("Olper's Full Cream Milk 1 L", 4),
        ("Dawn Bread Large", 1),
        ("Farm Eggs, dozen", 1),
        ("Lux Soap Rose, pack of 3", 1),
        ("Lay's Masala 75 g", 3),
        ("Shan Biryani Masala 50 g", 2),
        ("Nestlé Pure Life 1.5 L", 2),
        ("Sugar 1 kg pack", 2),
        ("Pepsi 1.5 L", 1),
    ];

    /// <summary>Received stock, damage, losses and corrections after opening, newest first — what
    /// makes the Stock page's figures hang together with the bill above.</summary>
    public static readonly IReadOnlyList<Movement> Adjustments =
    [
        new(T(0, 11, 20), "Surf Excel 1 kg", MovementKind.Out, -2m, "Damaged", "Torn packs"),
        new(T(0, 10, 5), "Olper's Full Cream Milk 1 L", MovementKind.In, 48m, "New stock received", "Invoice 4471"),
        new(T(0, 9, 40), "Dawn Bread Large", MovementKind.In, 20m, "New stock received", null),
        new(T(0, 9, 38), "Dawn Bread Large", MovementKind.Out, -6m, "Expired", null),
        new(T(-1, 20, 15), "Colgate MaxFresh 150 g", MovementKind.Out, -1m, "Lost or missing", null),
        new(T(-1, 18, 2), "Nestlé Pure Life 1.5 L", MovementKind.In, 72m, "New stock received", "Invoice 4398"),
        new(T(-1, 16, 30), "Lay's Masala 75 g", MovementKind.In, 60m, "New stock received", null),
        new(T(-1, 13, 10), "Farm Eggs, dozen", MovementKind.Out, -2m, "Damaged", "Cracked tray"),
        new(T(-1, 11, 45), "Ariel Detergent 1 kg", MovementKind.Out, -1m, "Count correction", null),
        new(T(-2, 19, 20), "Sunsilk Shampoo 360 ml", MovementKind.In, 12m, "New stock received", null),
        new(T(-2, 15, 5), "Pepsi 1.5 L", MovementKind.In, 48m, "New stock received", null),
        new(T(-2, 10, 30), "Tapal Danedar 950 g", MovementKind.In, 1m, "Returned by customer", null),
    ];

    /// <summary>Opening on-hand, set this far before the demand above so no run of sales (nor a
    /// day's received stock) can reach below zero.</summary>
    public static readonly TimeSpan OpeningAge = TimeSpan.FromDays(30);

    /// <summary>The full ledger in time order — one sequence for receipts and stock control to share.</summary>
    public static IEnumerable<Movement> AllOldestFirst()
        => Adjustments.Concat(BillLines.Select(l => new Movement(DesignNow, l.Product, MovementKind.Sale, -l.Qty, null, null)))
            .OrderBy(m => m.At);

    /// <summary>The sample bill's discount and the cash tendered for it.</summary>
    public const decimal BillDiscount = 85m;
    /// <summary>
    /// The discount and the cash tendered are kept as decimal, so the bill's money figures carry no
    /// binary rounding.
    /// </summary>
    public const decimal BillCash = 12000m;
}
