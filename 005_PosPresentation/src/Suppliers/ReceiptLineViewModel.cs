/*
 * Holds the clerk's typed text for one product's receipt line and builds a ReceiptLineDraft from
 * it. GoodsReceiptRules validates that draft, and the stock, amount and price-warning texts are
 * read from the validated line. Each text edit clears only its own field's error, announces the
 * derived texts again and then calls the owner's callback. Errors appear only when the owner
 * passes them to ShowErrors. When Packs is set and the pack size equals a whole box, bonus and
 * rejected are read as boxes and turned into pieces before validation, while quantity always goes
 * through as typed.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using Pos.Core.Billing;
using Pos.Core.Catalog;
using Pos.Core.Suppliers;

namespace Pos.Presentation.Suppliers;

/// <summary>
/// One row of the receipts desk: one medicine being taken in. The product is fixed;
/// everything the clerk reads off the paper is here, each field with its own error line.
/// Pieces are always the unit — a pack says how many.
/// </summary>
public sealed partial class ReceiptLineViewModel : ObservableObject
{
    /// <summary>
    /// The owner's callback, run last in Changed after every text edit, so the owner sees the new
    /// text with its field error already cleared.
    /// </summary>
    private readonly Action _changed;

    /// <summary>
    /// Only the product's identity and the callback are fixed here. QtyText starts at "1" and the
    /// other texts start empty, and nothing is validated until a derived property is read.
    /// </summary>
    public ReceiptLineViewModel(
        int productId, string name, ProductUnit unit, string barcode, Action changed,
        bool tracksExpiry = false)
    {
        TracksExpiry = tracksExpiry;
        ProductId = productId;
        Name = name;
        Unit = unit;
        Barcode = barcode;
        _changed = changed;
    }

    public int ProductId { get; }
    public string Name { get; }
    public ProductUnit Unit { get; }
    public string? Barcode { get; }

    /// <summary>The product keeps expiry dates, so the line takes one — and an error in it.</summary>
    public bool TracksExpiry { get; }

    /// <summary>One error at a time: the first one, in field order.</summary>
    public string? Error => QtyError ?? PackSizeError ?? CostError ?? BonusError ?? RejectedError
                           ?? ExpiryError ?? BatchError;

    /// <summary>
    /// True while any one of the seven error fields holds text.
    /// </summary>
    public bool HasError => Error is not null;

    /// <summary>Packed: the pack size is more than one piece.</summary>
    public bool IsPack =>
        int.TryParse(PackSizeText.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out int p) && p > 1;

    /// <summary>What the cost figure is per: a box, a pack, or a single unit.</summary>
    public string CostHint => InBoxes ? "per box" : IsPack ? "per pack" : $"per {Inventory.Units.Singular(Unit)}";

    /// <summary>The product's pack sizes, for reading "five" alongside "3000".</summary>
    public PackSizes? Packs { get; set; }

    /// <summary>At box level, quantities are entered in whole boxes, with the pieces shown beside.</summary>
    public bool InBoxes => Packs is not null && PackSizeText.Trim() == Packs.TabletsPerBox.ToString(CultureInfo.InvariantCulture);

    /// <summary>"one box of five strips of ten", under what the clerk is reading.</summary>
    public string? BoxSizeText => Packs is null
        ? null : PackSizes.Words(Packs.TabletsPerBox, Packs.Smallest.Name);

    /// <summary>"Box: 5 × 10 strips" — the size, in the term the clerk sees on the shelf; in words where there are no strips.</summary>
    public string? BoxText => Packs is not { } p ? null
        : p.TabletsPerStrip is { } strip
            ? $"Box: {p.PerBox} × {strip} {PackSizes.Plural(p.Smallest.Name)}"
            : "Box: " + PackSizes.Words(p.TabletsPerBox, p.Smallest.Name);

    /// <summary>What goes to stock and cost now: pieces, whatever the units the clerk read off the paper.</summary>
    private string Pieces(string boxes)
    {
        // With TabletsPerBox 50 in box entry, "2.5" becomes 125 and returns "125". "2.55" would be
        // 127.5 pieces, which is not whole, so the text is returned unchanged for the rules to
        // judge.
        string t = boxes.Trim();
        // InBoxes is true only when Packs is set, so Packs is non-null here. Blank, negative or
        // unparsable text falls through as typed. Boxes does the reverse: 125 pieces at 50 a box
        // shows "2.5".
        return InBoxes && t.Length > 0 && decimal.TryParse(t, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal b)
               && b >= 0 && b * Packs!.TabletsPerBox is var p && p == decimal.Truncate(p)
            ? p.ToString("0", CultureInfo.InvariantCulture) : boxes;
    }

    /// <summary>"5", in the units the clerk reads; "" for none.</summary>
    public string Boxes(decimal pieces) => pieces <= 0 ? string.Empty
        : InBoxes ? (pieces / Packs!.TabletsPerBox).ToString("0.####", CultureInfo.InvariantCulture)
                  : pieces.ToString("0", CultureInfo.InvariantCulture);

    /// <summary>The selling price of one piece, for the cost-vs-price warning.</summary>
    public decimal? SellingPrice { get; set; }

    /// <summary>What this line's own cost per item works out to — "Costs more than it sells for".</summary>
    public string? PriceWarning
    {
        get
        {
            // Valid runs the full validation on every read, so this warning, StockText and
            // AmountText each validate afresh.
            GoodsReceiptLine? valid = Valid;
            // An empty or faulty line, or a zero cost, gives no warning.
            if (valid is not { Cost: > 0 })
            {
                return null;
            }
            // Cost is per pack, so dividing by the pack size gives the cost of one piece. A cost
            // of 120 with pack size 10 gives 12. The floor of 1 keeps a zero pack size from
            // dividing by zero.
            decimal perPiece = valid.Cost / Math.Max(valid.PackSize, 1);
            // A pack-level warning speaks the owner's terms: a box costs more than it sells for.
            if (Packs is { } packs)
            {
                // This takes the first level, in CountLevels order, where that many pieces cost
                // more than the level sells for. At 12 a piece, a strip of 10 priced 100 costs 120
                // and triggers the warning. SellingPrice is not consulted on this path.
                var level = packs.CountLevels.FirstOrDefault(l => perPiece * l.Tablets > l.Price);
                return level is null ? null
                    : $"Costs more than it sells for: Rs {Money.Format(level.Price)} a {level.Name.ToLowerInvariant()}";
            }
            // Without pack sizes, the per-piece cost is compared with SellingPrice. A null price
            // gives no warning.
            return SellingPrice is { } price && perPiece > price
                ? $"Costs more than it sells for: Rs {Money.Format(price)}"
                : null;
        }
    }

    /// <summary>
    /// Recomputes the whole warning, validation included.
    /// </summary>
    public bool HasPriceWarning => PriceWarning is not null;

    // One route from screen to rules: the draft everything is validated from.
    private ReceiptLineDraft Draft => new()
    {
        ProductId = ProductId, Name = Name, QtyText = QtyText, PackSizeText = PackSizeText,
        CostText = CostText, BonusText = Pieces(BonusText), RejectedText = Pieces(RejectedText),
        SupplierItemCode = ItemCode, ExpiryText = ExpiryText, BatchText = BatchText,
    };

    /// <summary>
    /// Each call builds a new draft, with bonus and rejected already converted to pieces.
    /// </summary>
    public ReceiptLineDraft ToDraft() => Draft;

    /// <summary>Valid, or null (nothing on the line, or a fault). Never touches the screen.</summary>
    public GoodsReceiptLine? Valid => GoodsReceiptRules.ValidateLine(Draft, TracksExpiry).Line;

    /// <summary>"+65,160", or an em dash while the line is incomplete or broken.</summary>
    public string StockText
    {
        get
        {
            GoodsReceiptLine? v = Valid;
            // With pack sizes known, Packs.Describe words the count. Otherwise the count is
            // grouped with invariant commas, so 65160 shows "+65,160".
            return v is null ? "—" : "+" + (Packs?.Describe(v.StockQty) ?? v.StockQty.ToString("N0", CultureInfo.InvariantCulture));
        }
    }

    /// <summary>The line's cost total.</summary>
    public string AmountText
    {
        get
        {
            GoodsReceiptLine? v = Valid;
            return v is null ? "—" : Money.Format(v.Amount);
        }
    }

    /// <summary>
    /// Show the errors from the last attempt to put the receipt away, under each field;
    /// null clears them all.
    /// </summary>
    public void ShowErrors(IReadOnlyDictionary<ReceiptLineField, string>? errors)
    {
        // Fields missing from the dictionary become null, so each call replaces every earlier
        // error rather than merging with it. Each assignment raises its own error-changed handler.
        QtyError = errors?.GetValueOrDefault(ReceiptLineField.Qty);
        PackSizeError = errors?.GetValueOrDefault(ReceiptLineField.PackSize);
        CostError = errors?.GetValueOrDefault(ReceiptLineField.Cost);
        BonusError = errors?.GetValueOrDefault(ReceiptLineField.Bonus);
        RejectedError = errors?.GetValueOrDefault(ReceiptLineField.Rejected);
        ExpiryError = errors?.GetValueOrDefault(ReceiptLineField.Expiry);
        BatchError = errors?.GetValueOrDefault(ReceiptLineField.Batch);
    }

    /// <summary>
    /// The field-specific clear runs first. The totals and warning are announced next because they
    /// are computed and have no notification of their own. The owner is told last.
    /// </summary>
    private void Changed(Action clear)
    {
        clear();
        OnPropertyChanged(nameof(StockText));
        OnPropertyChanged(nameof(AmountText));
        OnPropertyChanged(nameof(PriceWarning));
        OnPropertyChanged(nameof(HasPriceWarning));
        _changed();
    }

    /// <summary>
    /// Error and HasError are computed from the seven error fields, so every change to any one of
    /// them must announce both.
    /// </summary>
    private void OnErrorChanged()
    {
        OnPropertyChanged(nameof(Error));
        OnPropertyChanged(nameof(HasError));
    }

    // One change handler per field, clearing the error it faults — so a corrected figure cannot
    // keep a stale error shown. The owner is told of the change too.
    [ObservableProperty] private string? _expiryError;
    [ObservableProperty] private string? _batchError;
    [ObservableProperty] private string? _qtyError;
    [ObservableProperty] private string? _packSizeError;
    [ObservableProperty] private string? _costError;
    [ObservableProperty] private string? _bonusError;
    [ObservableProperty] private string? _rejectedError;

    /// <summary>
    /// Expiry and batch text feed the draft and are validated, with an error required only for
    /// products that track expiry.
    /// </summary>
    [ObservableProperty] private string _expiryText = string.Empty;
    [ObservableProperty] private string _batchText = string.Empty;
    /// <summary>
    /// A new row starts at a quantity of one.
    /// </summary>
    [ObservableProperty] private string _qtyText = "1";
    [ObservableProperty] private string _packSizeText = string.Empty;
    [ObservableProperty] private string _costText = string.Empty;
    [ObservableProperty] private string _bonusText = string.Empty;
    [ObservableProperty] private string _rejectedText = string.Empty;
    /// <summary>
    /// ItemCode goes into the draft as SupplierItemCode.
    /// </summary>
    [ObservableProperty] private string _itemCode = string.Empty;
    partial void OnExpiryTextChanged(string value) => Changed(() => ExpiryError = null);
    partial void OnBatchTextChanged(string value) => Changed(() => BatchError = null);
    partial void OnExpiryErrorChanged(string? value) => OnErrorChanged();
    partial void OnBatchErrorChanged(string? value) => OnErrorChanged();

    partial void OnQtyTextChanged(string value) => Changed(() => QtyError = null);
    /// <summary>
    /// Pack size also decides whether bonus and rejected are read as boxes or pieces, so it changes
    /// their converted values as well as the totals.
    /// </summary>
    partial void OnPackSizeTextChanged(string value) => Changed(() =>
    {
        PackSizeError = null;
        // "Per pack" depends on whether the number is over 1.
        OnPropertyChanged(nameof(IsPack));
        // CostHint also turns on InBoxes, which reads the pack size.
        OnPropertyChanged(nameof(CostHint));
        // Box entry reads and converts beside this.
        OnPropertyChanged(nameof(InBoxes));
    });
    partial void OnCostTextChanged(string value) => Changed(() => CostError = null);
    partial void OnBonusTextChanged(string value) => Changed(() => BonusError = null);
    partial void OnRejectedTextChanged(string value) => Changed(() => RejectedError = null);
    /// <summary>
    /// Each error field routes to OnErrorChanged, keeping the single shown Error current in field
    /// order.
    /// </summary>
    partial void OnQtyErrorChanged(string? value) => OnErrorChanged();
    partial void OnPackSizeErrorChanged(string? value) => OnErrorChanged();
    partial void OnCostErrorChanged(string? value) => OnErrorChanged();
    partial void OnBonusErrorChanged(string? value) => OnErrorChanged();
    partial void OnRejectedErrorChanged(string? value) => OnErrorChanged();
}
