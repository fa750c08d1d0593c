/*
 * Backs the Stock in / Stock out dialog for a single product. Changes to the quantity text,
 * direction or current stock each recompute the hint, badge and readout through the change
 * handlers at the end. Saving hands the raw typed values to the inventory service as one draft.
 * The service's answer then either closes the dialog, fills in the per-field errors together with
 * the current stock level, or shows a form-level message. IsBusy stays true for the whole save, so
 * only one save can run at a time.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pos.Core.Catalog;
using Pos.Core.Inventory;

namespace Pos.Presentation.Inventory;

/// <summary>One of the two choices on the dialog. It carries both its words and their order.</summary>
public sealed record DirectionOption(Direction Value, string Label, string Sub);

/// <summary>
/// The <b>Stock in / Stock out</b> dialog: one product, one direction, a whole-number
/// quantity, a reason and an optional note.
///
/// The readout next to the quantity is arithmetic over what has been typed so far:
/// current stock, then the change, then the result. Stock in sets <b>Increase</b>;
/// Stock out sets <b>Decrease</b> and stops the result going below zero.
/// </summary>
public sealed partial class AdjustStockViewModel : ObservableObject
{
    /// <summary>Shown under the title, always.</summary>
    public const string Subtitle =
        "Record stock you received or removed. Sales are deducted automatically.";

    /// <summary>
    /// This is the only service the dialog calls. Every rule about what may be saved is decided by
    /// its AdjustAsync answer, not here.
    /// </summary>
    private readonly IInventory _inventory;

    /// <summary>
    /// Direction is left at its default value and Reasons is seeded directly with StockReasons.In,
    /// because OnDirectionChanged runs only when Direction changes.
    /// </summary>
    public AdjustStockViewModel(IInventory inventory, ProductListItem product)
    {
        _inventory = inventory;
        Product = product;
        // The backing field is assigned rather than the property, so no change notifications or
        // readout refresh fire during construction.
        _stockNow = product.StockQty;
        _reasons = StockReasons.In;
    }

    /// <summary>True when the dialog closed because something changed and the list should reload.</summary>
    public event Action<bool>? Closed;

    /// <summary>
    /// This is raised after a rejected save and names the field the view should move focus to.
    /// </summary>
    public event Action<AdjustmentField>? FocusRequested;

    // ----- What this dialog is about ---------------------------------------------------

    public ProductListItem Product { get; }

    /// <summary>"Barcode · Category" — the line under the product name.</summary>
    public string ProductMeta =>
        (string.IsNullOrEmpty(Product.Barcode) ? "No barcode" : Product.Barcode)
        + " · " + Product.CategoryName;

    /// <summary>Set by the shell. When suppliers exist, Stock in can be received from one.</summary>
    public bool SuppliersAvailable { get; init; }

    /// <summary>"From a supplier?…" — shown only when the suppliers module is usable.</summary>
    public string? SupplierHint =>
        SuppliersAvailable && Direction == Direction.In
            ? "From a supplier? Use Receive goods in Suppliers, so the delivery is "
              + "recorded with its invoice."
            : null;

    // ----- The two choices -------------------------------------------------------------

    public IReadOnlyList<DirectionOption> Directions { get; } =
    [
        new(Direction.In, "Stock in", "Add to stock"),
        new(Direction.Out, "Stock out", "Remove from stock"),
    ];

    /// <summary>
    /// A change here notifies the stock text, the badge and the out-of-stock flag. The readout is
    /// refreshed separately by OnStockNowChanged.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StockNowText), nameof(StockBadge), nameof(StockIsOut))]
    private decimal _stockNow;

    /// <summary>
    /// SupplierHint depends on the direction, so it has to be notified here.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SupplierHint))]
    private Direction _direction;

    [ObservableProperty]
    private IReadOnlyList<string> _reasons;

    /// <summary>
    /// Choosing the direction that is already selected changes nothing, because the generated
    /// setter skips equal values and so no handler runs.
    /// </summary>
    [RelayCommand]
    private void ChooseDirection(Direction direction) => Direction = direction;

    // ----- The fields ------------------------------------------------------------------

    [ObservableProperty]
    private string _quantityText = string.Empty;

    /// <summary>
    /// A null value means no reason is chosen. OnDirectionChanged sets it back to null when the new
    /// reason list does not contain it.
    /// </summary>
    [ObservableProperty]
    private string? _reason;

    [ObservableProperty]
    private string _note = string.Empty;

    /// <summary>
    /// A product with pack sizes is counted in the name of its smallest pack. Any other product
    /// uses the plural of its unit.
    /// </summary>
    public string UnitPlural =>
        Product.Packs is { } packs
            ? PackSizes.Plural(packs.Smallest.Name)
            : Units.Plural(Product.Unit);

    /// <summary>
    /// "In pieces. Whole numbers only." while the quantity is not "a number larger than
    /// zero", and "= 4 Packs" once it is. It changes nothing about what is saved: the
    /// quantity is entered in the product's smallest unit, always.
    /// </summary>
    public string QuantityHint =>
        Product.Packs is { } packs
        && AdjustmentRules.TryParseQuantity(QuantityText, out var parsed) && parsed > 0
            ? "= " + packs.Describe(parsed)
            : "In " + UnitPlural + ". Whole numbers only.";

    // ----- The readout -----------------------------------------------------------------

    public string StockNowText => ProductRules.FormatAmount(StockNow);

    /// <summary>
    /// "Low stock" when stock is above zero and at or below its low-stock level, and
    /// "Out of stock" when it is zero or less. <c>null</c> when stock is plenty. Display only.
    /// </summary>
    public string? StockBadge =>
        StockNow <= 0 ? "Out of stock"
        : Product.LowStockLevel is { } level && StockNow <= level ? "Low stock"
        : null;

    /// <summary>True when stock is zero or less, so the badge uses the out-of-stock style.</summary>
    public bool StockIsOut => StockNow <= 0;

    /// <summary>
    /// This and ReadoutValue each call Readout on their own, with the same three inputs.
    /// </summary>
    public ReadoutState ReadoutState =>
        AdjustmentRules.Readout(QuantityText, Direction, StockNow).State;

    /// <summary>
    /// This depends on StockNow, so RaiseReadout also refreshes it after a save returns a new stock
    /// level.
    /// </summary>
    public string ReadoutFrom => StockNowText + " →";

    public string ReadoutValue =>
        ProductRules.FormatAmount(
            AdjustmentRules.Readout(QuantityText, Direction, StockNow).After);

    /// <summary>
    /// Any state not listed here, such as a usable result, shows no message.
    /// </summary>
    public string ReadoutMessage => ReadoutState switch
    {
        ReadoutState.InvalidQuantity => "Enter a valid quantity first",
        ReadoutState.BelowZero => "Not possible: stock can't go below 0",
        ReadoutState.Empty => "Enter a quantity to see the result",
        _ => string.Empty,
    };

    /// <summary>
    /// These four properties are computed and have no backing fields, so the toolkit never raises
    /// them. Every handler that changes quantity, direction or stock must call this, or the readout
    /// shows old values.
    /// </summary>
    private void RaiseReadout()
    {
        OnPropertyChanged(nameof(ReadoutState));
        OnPropertyChanged(nameof(ReadoutFrom));
        OnPropertyChanged(nameof(ReadoutValue));
        OnPropertyChanged(nameof(ReadoutMessage));
    }

    // ----- Errors the service gave back ------------------------------------------------

    [ObservableProperty]
    private string? _quantityError;

    [ObservableProperty]
    private string? _reasonError;

    [ObservableProperty]
    private string? _noteError;

    /// <summary>
    /// This holds only the message for a product that no longer exists, and it is cleared at the
    /// start of every save.
    /// </summary>
    [ObservableProperty]
    private string? _formError;

    // ----- Save / Cancel ---------------------------------------------------------------

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private bool _isBusy;

    /// <summary>
    /// IsBusy notifies SaveCommand, so the button is disabled for as long as a save is awaiting the
    /// service.
    /// </summary>
    private bool CanSave() => !IsBusy;

    [RelayCommand(CanExecute = nameof(CanSave))]
    private async Task SaveAsync()
    {
        // IsBusy is set before the await, so a second click cannot start a second save.
        IsBusy = true;
        FormError = null;
        try
        {
            // The quantity goes out as typed text, not parsed, so the service alone decides
            // whether it is valid.
            var draft = new AdjustmentDraft(Product.Id, Direction, QuantityText, Reason, Note);
            switch (await _inventory.AdjustAsync(draft))
            {
                case AdjustResult.Saved:
                    // True tells the list to reload. The finally block still runs after this
                    // return and clears IsBusy.
                    Closed?.Invoke(true);
                    return;

                case AdjustResult.Invalid invalid:
                    // The rejection carries the current stock level. Assigning it updates the
                    // badge and, through OnStockNowChanged, the readout.
                    StockNow = invalid.StockNow;
                    // Fields that have no entry get null, which also clears any message left over
                    // from an earlier save.
                    QuantityError = invalid.Errors.GetValueOrDefault(AdjustmentField.Quantity);
                    ReasonError = invalid.Errors.GetValueOrDefault(AdjustmentField.Reason);
                    NoteError = invalid.Errors.GetValueOrDefault(AdjustmentField.Note);
                    // Focus goes to Quantity if it has an error. Otherwise it goes to the
                    // lowest-valued field among those that have errors.
                    FocusRequested?.Invoke(
                        invalid.Errors.ContainsKey(AdjustmentField.Quantity)
                            ? AdjustmentField.Quantity
                            : invalid.Errors.Keys.Min());
                    break;

                default:
                    // Any other result from the service lands here.
                    FormError = "This product no longer exists. Close this window.";
                    break;
            }
        }
        finally
        {
            // This runs even if AdjustAsync throws, so the Save button is never left disabled. The
            // exception still reaches the caller.
            IsBusy = false;
        }
    }

    /// <summary>
    /// False tells the list that nothing changed, so there is nothing to reload.
    /// </summary>
    [RelayCommand]
    private void Cancel() => Closed?.Invoke(false);

    // ----- Change handlers -------------------------------------------------------------

    partial void OnStockNowChanged(decimal value) => RaiseReadout();

    /// <summary>
    /// For example, switching direction while the chosen reason is missing from the new list sets
    /// Reason to null, and OnReasonChanged then clears ReasonError as well.
    /// </summary>
    partial void OnDirectionChanged(Direction value)
    {
        Reasons = StockReasons.For(value);
        if (Reason is not null && !Reasons.Contains(Reason)) Reason = null;
        QuantityError = null;
        RaiseReadout();
    }

    /// <summary>
    /// Typing clears the old quantity error and recomputes the pack hint and the readout, so each
    /// keystroke updates the result.
    /// </summary>
    partial void OnQuantityTextChanged(string value)
    {
        QuantityError = null;
        OnPropertyChanged(nameof(QuantityHint));
        RaiseReadout();
    }

    /// <summary>
    /// Any edit to the reason removes the error the service last gave for it.
    /// </summary>
    partial void OnReasonChanged(string? value) => ReasonError = null;

    /// <summary>
    /// Any edit to the note removes the error the service last gave for it.
    /// </summary>
    partial void OnNoteChanged(string value) => NoteError = null;
}
