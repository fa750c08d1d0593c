/*
 * Describes a sale as the till hands it to storage, and declares the store contract around it. A
 * bill line becomes a NewSaleLine. The lines, totals, cash, an optional exchange and split
 * payments together form a NewSale, which CompleteAsync persists before returning the saved Sale.
 * NewSale works out the exchange credit, the non-cash total and the numbered payment rows from its
 * own fields. Past sales are read back through ListAsync and GetAsync, and TotalsAsync is built on
 * ListAsync.
 */
using Pos.Core.Suppliers;

namespace Pos.Core.Sales;

/// <summary>One line of a sale about to be recorded.</summary>
public sealed record NewSaleLine(
    int ProductId,
    string Name,
    decimal UnitPrice,
    int Qty,
    /// <summary>What the line cost to ring up, when it isn't just
    /// unit × qty — a pack-of-batches line. Null for ordinary lines.</summary>
    decimal? PackAmount = null,
    /// <summary>The line's display label when that isn't just the name — a
    /// pack line's breakdown. Null for ordinary lines;
    /// kept separate from <c>Name</c> so returns can still find the product.</summary>
    string? PackText = null,
    /// <summary>The pack levels as data.
    /// Null for an ordinary line, where unit × qty is the whole story.</summary>
    string? PackRows = null)
{
    /// <summary>What the line cost to ring up: the pack total, or unit × qty
    /// for an ordinary line.</summary>
    public decimal Amount => PackAmount ?? UnitPrice * Qty;

    /// <summary>
    /// A bill line without packs stays ordinary, so Amount falls back to unit × qty. A pack line
    /// instead takes the piece price as its unit price and keeps the bill line's own Amount as the
    /// pack total. It also records one pack row, pairing the smallest pack level with the line's
    /// quantity.
    /// </summary>
    public static NewSaleLine From(Billing.BillLine line) => line.Packs is null
        ? new(line.ProductId, line.Name, line.UnitPrice, line.Qty)
        : new(line.ProductId, line.Name, line.PiecePrice, line.Qty, line.Amount,
            line.PackText, Sales.PackRows.Format([(line.Packs.Smallest, line.Qty)]));
}

/// <summary>A finished sale, exactly as the cashier rang it up.</summary>
public sealed record NewSale(
    int CounterId,
    string Cashier,
    IReadOnlyList<NewSaleLine> Lines,
    decimal Subtotal,
    decimal Discount,
    decimal Total,
    decimal CashReceived,
    decimal Change,
    /// <summary>Items handed in with this sale — it becomes an exchange, and
    /// the credit is worked out against the bill's own prices.</summary>
    NewReturn? Exchange = null,
    /// <summary>How the bill is paid besides cash.</summary>
    IReadOnlyList<NewPayment>? Payments = null)
{
    /// <summary>Store credit the exchange's items are worth. Zero with no
    /// exchange.</summary>
    public decimal ReturnCredit => Exchange?.Total ?? 0m;

    /// <summary>What the split payments cover. Zero with none.</summary>
    public decimal OtherPaid => Payments?.Sum(p => p.Amount) ?? 0m;

    /// <summary>How the bill is broken down for the record: the cash kept
    /// (received less change), then each split payment, numbered in order.</summary>
    public IReadOnlyList<SalePayment> PaymentRows()
    {
        // Row numbers follow list position, so a cash row, when present, is numbered 1 and the
        // split payments continue from there.
        var rows = new List<SalePayment>();
        if (CashReceived - Change > 0)
            rows.Add(new SalePayment
            {
                LineNo = 1,
                Method = PaymentMethod.Cash,
                Amount = CashReceived - Change,
            });

        // Appended after the cash row.
        foreach (var p in Payments ?? [])
            rows.Add(new SalePayment
            {
                LineNo = rows.Count + 1,
                Method = p.Method,
                Amount = p.Amount,
                Reference = p.Reference,
            });
        // With no cash kept and no split payments, the result is an empty list, not null.
        return rows;
    }
}

/// <summary>One part of a split bill — how it was paid and how much.</summary>
public sealed record NewPayment(
    PaymentMethod Method, decimal Amount, string? Reference = null);

/// <summary>
/// TotalsAsync has a body here, so an implementation gets it unless it supplies its own.
/// </summary>
public interface ISalesStore
{
    /// <summary>
    /// Preview this counter's next bill number without consuming it:
    /// `CompleteAsync` assigns the real number at the moment of the write.
    /// A preview, not a reservation; two counters reading at once may see
    /// the same value.
    /// </summary>
    Task<string> PeekNextBillNoAsync(int counterId, CancellationToken ct = default);

    /// <summary>
    /// Record a sale: header, line items and stock decrements.
    /// Returns the saved sale.
    /// </summary>
    Task<Sale> CompleteAsync(NewSale sale, CancellationToken ct = default);

    /// <summary>The product ids most sold through a counter since <paramref name="sinceUtc"/>,
    /// at most <paramref name="take"/> of them.</summary>
    Task<IReadOnlyList<int>> TopSellersAsync(int counterId,
        DateTime sinceUtc, int take, CancellationToken ct = default);

    /// <summary>Sales whose bill was stamped in <c>[fromUtc, toUtc)</c>,
    /// at most <paramref name="limit"/> of them.
    ///
    /// <paramref name="billTerm"/> narrows to a bill whose number contains it.</summary>
    Task<IReadOnlyList<SaleSummary>> ListAsync(DateTime fromUtc, DateTime toUtc,
        string? billTerm, int limit, CancellationToken ct = default,
        string? returnTerm = null);

    /// <summary>The header and lines of one sale, for the details dialog.</summary>
    Task<SaleDetail> GetAsync(long saleId, CancellationToken ct = default);

    /// <summary>The sales window's opening totals: bill count, revenue and
    /// refunds for <c>[fromUtc, toUtc)</c>.</summary>
    async Task<SalesTotals> TotalsAsync(DateTime fromUtc, DateTime toUtc,
        CancellationToken ct = default)
    {
        // Asks for every sale in the range, with no bill filter and no practical limit, then
        // totals them in memory. The cost therefore grows with the number of sales listed.
        var list = await ListAsync(fromUtc, toUtc, null, int.MaxValue, ct);
        // The bill count is the list length, and revenue and refunds are sums of each summary's
        // Total and Refunded; the two remaining arguments are always null and zero.
        return new SalesTotals(list.Count,
            list.Sum(static s => s.Total), list.Sum(static s => s.Refunded),
            null, 0m);
    }

    /// <summary>Stamp the time a bill's receipt actually reached the printer.</summary>
    Task MarkReceiptPrintedAsync(long saleId, DateTime printedAtUtc, CancellationToken ct = default);
}
