/*
 * Carries out a manual stock adjustment and lists recent movements. AdjustAsync looks up the
 * product, validates the draft against the stock read at that moment, builds a StockChange and
 * hands it to the ledger, then maps the ledger's answer onto AdjustResult. The ledger can still
 * refuse a change that passed validation, and that refusal is reported in the same Invalid shape
 * as a validation error. HistoryAsync asks the ledger for movements since a cutoff taken from the
 * clock.
 */
using Pos.Core.Abstractions;
using Pos.Core.Catalog;

namespace Pos.Core.Inventory;

public sealed class InventoryService : IInventory
{
    private readonly IStockLedger ledger;
    private readonly IProductCatalog products;
    private readonly ISessionContext session;
    private readonly ICounterIdentity counter;
    private readonly IClock clock;

    public InventoryService(IStockLedger ledger, IProductCatalog products, ISessionContext session, ICounterIdentity counter, IClock clock)
    {
        this.ledger = ledger;
        this.products = products;
        this.session = session;
        this.counter = counter;
        this.clock = clock;
    }

    public async Task<AdjustResult> AdjustAsync(AdjustmentDraft draft, CancellationToken ct = default)
    {
        var product = await products.GetAsync(draft.ProductId, ct);
        if (product is null)
        {
            return new AdjustResult.Missing();
        }

        // Errors are checked against the stock read just above, so the Invalid result carries that
        // same figure back to the caller.
        var errors = AdjustmentRules.Validate(draft, product.StockQty);
        if (errors.Count > 0)
        {
            return new AdjustResult.Invalid(errors, product.StockQty);
        }

        // The parse result is not checked, so this step relies on the validation above having
        // accepted QuantityText.
        AdjustmentRules.TryParseQuantity(draft.QuantityText, out var quantity);
        var kind = draft.Direction is Direction.In ? MovementKind.In : MovementKind.Out;
        // A blank or whitespace-only note is stored as null, and any other note has its
        // surrounding spaces removed.
        var note = string.IsNullOrWhiteSpace(draft.Note) ? null : draft.Note.Trim();

        var change = new StockChange(
            product.Id,
            AdjustmentRules.Delta(draft.Direction, quantity),
            kind,
            draft.Reason,
            note,
            null,
            session.CashierName, counter.CounterId,
            null, null);

        var result = await ledger.ApplyAsync(change, ct);

        // A below-zero refusal becomes a single Quantity error using the ledger's stock figure
        // rather than the one read earlier, and any other result is treated as Missing.
        return result switch
        {
            StockChangeResult.Applied applied
                => new AdjustResult.Saved(applied.Before, applied.After),

            StockChangeResult.WouldGoBelowZero belowZero
                => new AdjustResult.Invalid(
                    new Dictionary<AdjustmentField, string>
                    {
                        [AdjustmentField.Quantity] = AdjustmentRules.OnlyInStock(belowZero.StockNow),
                    },
                    belowZero.StockNow),

            _ => new AdjustResult.Missing(),
        };
    }

    /// <summary>
    /// The cutoff is the current UTC time minus the given number of days, so the default 7 run at
    /// noon covers movements from noon a week earlier.
    /// </summary>
    public Task<IReadOnlyList<MovementItem>> HistoryAsync(int days = 7, CancellationToken ct = default)
        => ledger.HistoryAsync(clock.Now.UtcDateTime.AddDays(-days), ct);
}
