namespace Pos.Core.Sales;

/// <summary>One bill in the sales history (<see cref="ISalesStore.ListAsync"/>).</summary>
/// <param name="Id">The sale's table id; stable and unique.</param>
/// <param name="BillNo">The human bill number (<c>01-000004</c>).</param>
/// <param name="AtUtc">When the bill was saved.</param>
/// <param name="Items">Units sold (qty of generic lines plus one per classified line).</param>
/// <param name="Total">The bill total.</param>
/// <param name="Cashier">The user who saved the bill.</param>
/// <param name="CounterName">The counter it was taken on.</param>
/// <param name="Refunded">The total returned against this bill (0 when nothing came back).</param>
/// <param name="PaymentMode">How it was paid.</param>
public sealed record SaleSummary(
    long Id,
    string BillNo,
    DateTime AtUtc,
    decimal Items,
    decimal Total,
    string Cashier,
    string CounterName,
    decimal Refunded = 0m,
    string PaymentMode = "Cash");
