/*
 * Keeps a till's sales and returns in memory behind one lock, with stock changes going through the
 * catalog it is given. A sale's lines are applied to the catalog one by one and all undone if any
 * of them throws; only after that does the bill number advance and the sale join today's list. An
 * exchange's return is saved under the same lock. Reports and lookups read the earlier history and
 * today's sales together. A return is checked against what each bought line and the bill's total
 * still leave unreturned.
 */
using Pos.Core.Catalog;
using Pos.Core.Inventory;
using Pos.Core.Sales;
using Pos.Core.Suppliers;


namespace Pos.Infrastructure.Development;

/// <summary>
/// In-memory sales store for the template branch — sales are kept in a list, with no
/// database behind it. The data it starts with lives in <see cref="SampleSalesHistory"/>:
/// a few weeks of believable bills, so every report opens to something to read. The
/// sales made in that day go on the same list.
/// </summary>
public sealed class SampleSales : ISalesStore, IReturnsStore
{
    /// <summary>
    /// The one counter name put on every summary and detail, whatever counter id the sale carries.
    /// </summary>
    public const string CounterName = "Counter 02";

    private readonly SampleCatalog _catalog;
    /// <summary>
    /// Guards every list and counter below; each member holds it for its whole body, so bill
    /// numbering, stock undo and the return balance checks never interleave.
    /// </summary>
    private readonly object _gate = new();
    private readonly List<Sale> _sales = [];

    /// <summary>The earlier bills, kept apart from today's so a busy first morning doesn't drown a month of history.</summary>
    private readonly List<Sale> _history = [];
    /// <summary>
    /// Sequence behind the next bill number; PeekNextBillNoAsync only reads it, and CompleteAsync
    /// advances it only after a whole cart has gone through.
    /// </summary>
    private long _nextSeq = SampleHistory.NextBillSeq;
    /// <summary>
    /// One id space for history and today's sales, so a lookup across both lists by id finds a
    /// single bill.
    /// </summary>
    private long _nextId = 1;
    /// <summary>
    /// Line ids are what return lines point back to, so SaveLocked and LoadAsync can match a return
    /// to the line it came from.
    /// </summary>
    private long _nextLineId = 1;
    /// <summary>
    /// Advanced only once a return has passed every check, so a refused return leaves no gap in the
    /// RTN numbers.
    /// </summary>
    private long _nextReturnSeq = 1;

    /// <summary>Returns raised in this day's build — kept so the sale can be opened and blocked from being returned too.</summary>
    private readonly List<SaleReturn> _returns = [];

    /// <summary>The bills from the last while — what the demo shows at first sight.</summary>
    public SampleSales(SampleCatalog catalog, DateTimeOffset? historyNow = null)
    {
        _catalog = catalog;

        if (historyNow is { } now)
        {
            _history.AddRange(SampleSalesHistory.Build(catalog, now));
            // Today's sale ids carry on after the largest history id: history ending at 40 makes
            // the first new sale 41.
            _nextId = _history.Max(h => h.Id) + 1;

            // ...and the lines: any history line still at id zero gets an id of its own,
            // as the database would hand out, so no two lines share one.
            foreach (var line in _history.SelectMany(h => h.Lines).Where(l => l.Id == 0))
            {
                // Numbering starts at 1 in the history's order, and CompleteAsync carries on from
                // the same counter.
                line.Id = _nextLineId++;
            }
        }
    }

    /// <summary>
    /// The default return window — <see cref="IReturnsStore"/>, the same settings read as
    /// the live one. Set by <see cref="DevelopmentDataSeeder"/>.
    /// </summary>
    public int DefaultReturnDays { get; set; } = ReturnWindows.DefaultDays;

    /// <summary>What the design's frequent row is made of.</summary>
    public static readonly IReadOnlyList<string> DesignFrequent =
    [
        "Olper's Full Cream Milk 1 L", "Dawn Bread Large", "Farm Eggs, dozen", "Pepsi 1.5 L",
        "Lay's Masala 75 g", "Super Kernel Basmati 5 kg", "Nestlé Pure Life 1.5 L", "Sugar 1 kg pack",
        "Nurpur Butter 200 g", "Nestlé Dahi 400 g", "Bananas, dozen", "National Ketchup 800 g",
        "Surf Excel 1 kg", "Sunsilk Shampoo 360 ml", "Knorr Chicken Noodles"
    ];

    /// <summary>Whatever the demo was set to refund by — <see cref="IReturnsStore"/>.</summary>
    public RefundDiscountMode RefundMode { get; set; }

    public IReadOnlyList<SaleReturn> Returns
    {
        // Returns a new list copied under the lock, so a caller can walk it while sales and
        // returns carry on.
        get { lock (_gate) return [.. _returns]; }
    }

    /// <summary>
    /// What <see cref="CompleteAsync"/> has sold — what "a sale is recorded" means here, since
    /// <see cref="TopSellersAsync"/> reads it too. Today's bills only: the earlier weeks are
    /// kept apart.
    /// </summary>
    public IReadOnlyList<Sale> Sales
    {
        get { lock (_gate) return [.. _sales]; }
    }

    /// <summary>
    /// The test's knob — armed, the next <see cref="CompleteAsync"/> fails once its first line
    /// is through, so the lines already applied are undone and the sale is not recorded.
    /// </summary>
    public bool FailNextAfterFirstLine { get; set; }

    public Task<string> PeekNextBillNoAsync(int counterId, CancellationToken ct = default)
    {
        // Formats the number the next CompleteAsync would take, without spending it; if another
        // sale completes first, the peeked number no longer matches.
        lock (_gate) return Task.FromResult(BillNumbers.Format(SampleHistory.CounterNumber, _nextSeq));
    }

    public Task<Sale> CompleteAsync(NewSale sale, CancellationToken ct = default)
    {
        lock (_gate)
        {
            // The bill number is fixed before any line so every stock movement of this cart is
            // tagged with it.
            var billNo = BillNumbers.Format(SampleHistory.CounterNumber, _nextSeq);
            // Holds each line that has reached the catalog, with its movement id: exactly the set
            // the catch block must reverse.
            var applied = new List<(int productId, decimal qty, long movementId)>();
            try
            {
                foreach (var line in sale.Lines)
                {
                    // A product that's gone is a thrown exception; the whole cart completes
                    // or the whole cart undoes.
                    var change = _catalog.ApplySale(line.ProductId, line.Qty, billNo, sale.Cashier)
                        ?? throw new InvalidOperationException(
                            $"Product {line.ProductId} no longer exists.");
                    applied.Add((line.ProductId, line.Qty, change.MovementId));

                    // The simulated failure comes after the first line is already in applied, so
                    // the undo path has real stock to restore; the flag clears itself so only one
                    // sale fails.
                    if (FailNextAfterFirstLine)
                    {
                        FailNextAfterFirstLine = false;
                        throw new InvalidOperationException("Simulated failure part-way through the sale.");
                    }
                }

                // The exchange, if any — a return on the original bill, saved under the same lock
                // and marked with the id this sale is about to take; its number (RTN) is spent
                // inside. If SaveLocked refuses it, the catch below undoes the lines, so nothing
                // of the sale is kept or spent.
                if (sale.Exchange is { } ret)
                {
                    SaveLocked(ret, _nextId);
                }
            }
            catch
            {
                // Each applied line is undone by its own movement id, then the exception is
                // rethrown, so no sale is stored and _nextSeq stays put.
                foreach (var (productId, qty, movementId) in applied)
                {
                    _catalog.UndoSale(productId, qty, movementId);
                }
                throw;
            }

            // The sale number is spent only once the whole cart has gone through — a refused
            // line must not leave a hole in the numbering.
            _nextSeq++; // PG bill_seq — the design's "NEXTVAL('bill_seq')"

            // Ids are taken inside the same lock as the bill number, so each sale's id and bill
            // number are drawn together.
            var id = _nextId++;
            var completed = new Sale
            {
                Id = id,
                BillNo = billNo,
                CounterId = sale.CounterId,
                Cashier = sale.Cashier,
                Subtotal = sale.Subtotal,
                Discount = sale.Discount,
                Total = sale.Total,
                CashReceived = sale.CashReceived,
                Change = sale.Change,
                ReturnCredit = sale.ReturnCredit,
                OtherPaid = sale.OtherPaid,

                // The payment rows of the sale — so the demo's saved sale records whichever
                // method was tendered.
                Payments = [.. sale.PaymentRows()],
                CreatedAtUtc = DateTime.UtcNow,
                Lines = [.. sale.Lines.Select(l => new SaleLine
                {
                    Id = _nextLineId++,
                    SaleId = id,
                    ProductId = l.ProductId,
                    NameSnapshot = l.Name,
                    UnitPrice = l.UnitPrice,
                    Qty = l.Qty,
                    Amount = l.Amount,
                    PackText = l.PackText,
                    PackRows = l.PackRows
                })]
            };
            _sales.Add(completed);

            return Task.FromResult(completed);
        }
    }

    public async Task<IReadOnlyList<int>> TopSellersAsync(int counterId, DateTime sinceUtc,
        int take, CancellationToken ct = default)
    {
        // Product names map to ids so the frequent row, listed by name, can be scored; a name the
        // catalog no longer has is simply skipped.
        var byName = (await _catalog.ListAsync(ct)).ToDictionary(p => p.Name, p => p.Id);
        lock (_gate)
        {
            var totals = new Dictionary<int, decimal>();

            // The frequent row first, best first, then what's been sold on this counter since
            // the given time added on top.
            for (var i = 0; i < DesignFrequent.Count; i++)
            {
                if (byName.TryGetValue(DesignFrequent[i], out var id))
                {
                    // Seed scores fall by one per place: the first frequent item gets 100000 and
                    // the second 99999, so selling 2 of the second gives 100001 and moves it
                    // ahead.
                    totals[id] = 100000 - i;
                }
            }

            // Only today's sales count, and only those on this counter made at or after sinceUtc;
            // the earlier weeks never change the ranking.
            foreach (var line in _sales.Where(s => s.CounterId == counterId && s.CreatedAtUtc >= sinceUtc)
                         .SelectMany(s => s.Lines))
            {
                totals[line.ProductId] = totals.GetValueOrDefault(line.ProductId) + line.Qty;
            }

            // Equal scores are ordered by the lower product id, so the list comes out the same on
            // every call.
            return totals.OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key)
                .Select(kv => kv.Key).Take(take).ToList();
        }
    }

    public Task<IReadOnlyList<SaleSummary>> ListAsync(
        DateTime fromUtc, DateTime toUtc, string? billTerm, int limit, CancellationToken ct = default,
        string? returnTerm = null)
    {
        lock (_gate)
        {
            // The time range is half-open: from is included and to is not. An empty term turns
            // that filter off, and the return term keeps only bills with a return whose number
            // contains it.
            var list = _history.Concat(_sales)
                .Where(s => s.CreatedAtUtc >= fromUtc && s.CreatedAtUtc < toUtc)
                .Where(s => string.IsNullOrEmpty(billTerm)
                            || s.BillNo.Contains(billTerm, StringComparison.Ordinal))
                .Where(s => string.IsNullOrEmpty(returnTerm)
                            || _returns.Any(r => r.SaleId == s.Id
                                                 && r.ReturnNo.Contains(returnTerm, StringComparison.Ordinal)))
                .OrderByDescending(s => s.CreatedAtUtc).ThenByDescending(s => s.Id)
                .Take(limit);

            // The item count takes a loose line by its quantity but a pack line as one, e.g. 2
            // loose plus one pack line gives 3. The refunded figure sums every return on the bill.
            return Task.FromResult<IReadOnlyList<SaleSummary>>(
                list.Select(s => new SaleSummary(
                    s.Id, s.BillNo, s.CreatedAtUtc, s.Lines.Sum(l => l.PackText == null ? l.Qty : 1m),
                    s.Total, s.Cashier, CounterName,
                    _returns.Where(r => r.SaleId == s.Id).Sum(r => r.RefundTotal),
                    ReceiptText.PaymentMode(s))).ToList());
        }
    }

    public Task<SalesTotals> TotalsAsync(DateTime fromUtc, DateTime toUtc, CancellationToken ct = default)
    {
        lock (_gate)
        {
            var sales = _history.Concat(_sales)
                .Where(s => s.CreatedAtUtc >= fromUtc && s.CreatedAtUtc < toUtc).ToList();
            // Returns are picked by when they were raised, not when their bill was, so a refund
            // today against last week's bill counts in today's totals.
            var list = _returns.Where(r => r.CreatedAtUtc >= fromUtc && r.CreatedAtUtc < toUtc).ToList();

            // How the day's sales split across the registered methods. Sales whose
            // payments the model doesn't register — given before it — split as cash, so
            // the methods always reconcile with the day's total.
            var byMethod = sales
                .SelectMany(s => s.Payments.Count > 0
                    ? s.Payments.Select(p => (p.Method, p.Amount))
                    : [(PaymentMethod.Cash, s.Total - s.ReturnCredit)])
                .Where(x => x.Item2 > 0)
                .GroupBy(x => x.Method)
                .ToDictionary(g => g.Key, g => g.Sum(x => x.Item2));

            // A sale with no payment rows counts as cash of Total minus ReturnCredit, e.g. 500
            // less 200 credit gives 300 cash; amounts of zero or less never reach a method. The
            // last figure sums only refunds that went out as money, leaving out returns settled by
            // an exchange.
            return Task.FromResult(new SalesTotals(
                sales.Count,
                sales.Sum(s => s.Total),
                list.Sum(r => r.RefundTotal),
                byMethod,
                list.Where(r => !r.ExchangeSaleId.HasValue).Sum(r => r.RefundTotal)));
        }
    }

    /// <summary>
    /// A bill with its lines, from today's sales or the earlier weeks; null when there's none.
    /// </summary>
    public Task<SaleDetail?> GetAsync(long saleId, CancellationToken ct = default)
    {
        lock (_gate)
        {
            var sale = _history.Concat(_sales).FirstOrDefault(s => s.Id == saleId);
            // A null from this lookup means no bill with that id exists in the history or among
            // today's sales.
            return Task.FromResult(sale == null ? null : new SaleDetail(sale, CounterName));
        }
    }

    /// <summary>
    /// First print stamps it; a repeat changes nothing — the first print wins by design.
    /// </summary>
    public Task MarkReceiptPrintedAsync(long saleId, DateTime printedAtUtc, CancellationToken ct = default)
    {
        lock (_gate)
        {
            var sale = _history.Concat(_sales).FirstOrDefault(s => s.Id == saleId);
            if (sale is not null)
            {
                // An id that isn't found is ignored, and a later print never moves the first
                // stamp.
                sale.ReceiptPrintedAtUtc ??= printedAtUtc;
            }
        }
        return Task.CompletedTask;
    }

    public Task<ReturnContext> LoadAsync(long saleId, CancellationToken ct = default)
    {
        lock (_gate)
        {
            var sale = _history.Concat(_sales).FirstOrDefault(s => s.Id == saleId);
            // Null signals that the bill can't be found, before anything else is built.
            if (sale == null) return Task.FromResult<ReturnContext>(null);

            // All returns already raised on this bill feed both the per-line remaining quantities
            // and the refunded total.
            var mine = _returns.Where(r => r.SaleId == saleId).ToList();

            var lines = sale.Lines.Select(l =>
            {
                var (category, returnDays) = _catalog.CategoryOf(l.ProductId);
                // Quantity already returned from this exact bought line across earlier returns,
                // matched by line id rather than product, so two lines of the same product stay
                // apart.
                var raised = mine.SelectMany(r => r.Lines).Where(x => x.SaleLineId == l.Id).Sum(x => x.Qty);
                return new Pos.Core.Sales.ReturnableLine(l.Id, l.ProductId, l.NameSnapshot, l.UnitPrice, l.Qty,
                    raised, l.Amount, category, returnDays ?? DefaultReturnDays, l.PackText,
                    l.PackText is null ? null : PackSizes.Plural(_catalog.SmallestUnitOf(l.ProductId)));
            }).ToList();

            // Each past return is counted the same way as in ListAsync: loose lines by quantity
            // and pack lines, known by the sold line they refund, as one.
            var history = mine.Select(r => new ReturnSummary(
                r.Id, r.ReturnNo, r.CreatedAtUtc,
                r.Lines.Sum(l => sale.Lines.FirstOrDefault(s => s.Id == l.SaleLineId)?.PackText is null ? l.Qty : 1),
                r.RefundTotal, r.Cashier, r.ExchangeSaleId != null)).ToList();

            return Task.FromResult(new ReturnContext(
                new SaleDetail(sale, CounterName),
                lines,
                mine.Sum(r => r.RefundTotal),
                RefundMode,
                history));
        }
    }

    /// <summary>First print stamps the return; a repeat changes nothing — first-save-wins on
    /// the receipt stamp, so the screen isn't the only thing that decides a reprint.</summary>
    public Task MarkReturnPrintedAsync(long returnId, DateTime printedAtUtc, CancellationToken ct = default)
    {
        lock (_gate)
        {
            var ret = _returns.FirstOrDefault(r => r.Id == returnId);
            if (ret is not null)
            {
                // Same first-stamp-wins rule as sale receipts; an unknown return id does nothing.
                ret.ReceiptPrintedAtUtc ??= printedAtUtc;
            }
        }
        return Task.CompletedTask;
    }

    public Task<SaleReturn> SaveAsync(NewReturn ret, CancellationToken ct = default)
    {
        // The plain return takes the lock itself and passes no exchange sale; CompleteAsync calls
        // SaveLocked directly because it already holds the lock.
        lock (_gate) return Task.FromResult(SaveLocked(ret, null));
    }

    /// <summary>The save, under a lock the caller already holds — an exchange's return is one
    /// unit with its new bill, so both complete under it and the balance check sees them
    /// complete, not half done. The bill must exist: a return can't be raised on one that
    /// doesn't.</summary>
    private SaleReturn SaveLocked(NewReturn ret, long? exchangeSaleId)
    {
        // Looked up in both lists, so a return can be raised on a bill from the earlier weeks too.
        var sale = _history.Concat(_sales).FirstOrDefault(s => s.Id == ret.SaleId)
                   ?? throw new ReturnRefusedException("The original bill can't be found");
        // Request lines are grouped by bought line so that two entries for the same line are
        // checked together against one limit.
        foreach (var group in ret.Lines.GroupBy(l => l.SaleLineId))
        {
            var bought = _sales.Concat(_history)
                .FirstOrDefault(s => s.Id == ret.SaleId)
                ?.Lines.FirstOrDefault(l => l.Id == group.Key)
                ?? throw new ReturnRefusedException("An item isn't on this bill");
            // Everything already returned from this line on earlier returns of the same bill.
            var raised = _returns.Where(r => r.SaleId == ret.SaleId)
                .SelectMany(r => r.Lines).Where(l => l.SaleLineId == group.Key)
                .Sum(l => l.Qty);
            // Example: 5 bought and 2 already returned leaves 3, so a request for 4 is refused and
            // the message offers 3; the Max keeps that offer from going below zero.
            if (group.Sum(l => l.Qty) > bought.Qty - raised)
            {
                throw new ReturnRefusedException(
                    ReturnRules.TooMany(bought.NameSnapshot, Math.Max(0, bought.Qty - raised)));
            }
        }

        // The balance across returns — a sale can be returned more than once, each refund
        // only within what's left unreturned.
        if (_returns.Where(r => r.SaleId == ret.SaleId).Sum(r => r.RefundTotal) + ret.Total > sale.Total)
        {
            // Example: 300 already refunded on a 500 bill leaves 200, so a new refund of 250 is
            // refused here.
            throw new ReturnRefusedException("The refund would be more than the bill brought in");
        }

        // The id is the list count plus one, so it counts up from 1 in the order returns are
        // saved.
        var saleReturn = new SaleReturn
        {
            Id = _returns.Count + 1,
            ReturnNo = ReturnNumbers.Format(2, _nextReturnSeq++), // PG return_seq — RTN
            SaleId = ret.SaleId,
            BillNo = ret.BillNo,
            CounterId = ret.CounterId,
            Cashier = ret.Cashier,
            Reason = ret.Reason,
            RefundTotal = ret.Total,
            ExchangeSaleId = exchangeSaleId,
            CreatedAtUtc = DateTime.UtcNow,
            Lines = ret.Lines.Select(l => new ReturnLine
            {
                SaleLineId = l.SaleLineId,
                ProductId = l.ProductId,
                NameSnapshot = l.Name,
                Qty = l.Qty,
                UnitRefund = l.UnitRefund,
                Amount = l.Amount,
                Restocked = l.Restock
            }).ToList()
        };

        // Only lines marked for restock go back on the shelf, each tagged with the return number
        // and the bill's id; the call is waited on because the lock can't span an await.
        foreach (var line in ret.Lines.Where(l => l.Restock))
        {
            _catalog.ApplyAsync(new StockChange(line.ProductId, line.Qty, MovementKind.Return,
                "Returned by customer", $"Return {saleReturn.ReturnNo}", ret.SaleId,
                ret.Cashier, ret.CounterId)).GetAwaiter().GetResult();
        }

        // The return is listed only after every check and restock, so a refusal thrown earlier
        // leaves nothing recorded and LoadAsync never sees half a return.
        _returns.Add(saleReturn);
        return saleReturn;
    }
}
