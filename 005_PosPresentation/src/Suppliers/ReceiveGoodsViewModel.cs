/*
 * Holds the state of a goods-receipt form and turns it into a ReceiptDraft, which the receipts
 * engine checks, saves as a draft or posts. Every save path rebuilds that draft from the current
 * fields and lines. Instances come only from the static factories: each one constructs, awaits
 * LoadAsync for suppliers and catalog, then selects the supplier and fills lines, so lookups in
 * _products and _remembered have data behind them. Scans, search matches and newly added products
 * all funnel into AddAsync, which prefills pack size and cost from the supplier's remembered
 * products or the catalog. ShowErrors spreads engine errors onto fields and lines, and the Closed
 * event hands the saved receipt, or null, back to the shell.
 */
using System.Globalization;
using System.Collections.ObjectModel;
using Pos.Core.Billing;
using Pos.Core.Catalog;
using Pos.Presentation.Shell;
using Pos.Core.Suppliers;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Pos.Presentation.Suppliers;

/// <summary>Receiving goods against a supplier's invoice — the invoice and what came in on it.</summary>
/// <remarks>
/// The product catalog is loaded up front because every scan and every keystroke in the search box
/// is looked up in it. The supplier's remembered products give each new line its last pack size,
/// cost and item code.
///
/// The only state still held here is the duplicate-invoice warning and the confirmation that
/// dismisses it. Form errors come from the engine, because it is what knows the rules; this screen
/// only shows them. <see cref="Draft"/> is the whole mapping from the screen to what the engine is asked.
///
/// The extra columns show on request and stay that way for the next receipt; they also open by
/// themselves when a line has bonus or rejected quantities, or an error in them.
/// </remarks>
public sealed partial class ReceiveGoodsViewModel : ObservableObject
{
    /// <summary>
    /// Quantities and pack sizes are written and parsed in invariant culture, so the text a line
    /// shows parses back in AddAsync the same way on any machine.
    /// </summary>
    private static readonly CultureInfo Display = CultureInfo.InvariantCulture;

    /// <summary>How many products a search lists.</summary>
    public const int MaxMatches = 8;

    private readonly IGoodsReceipts _receipts;
    private readonly IProductCatalog _catalog;
    /// <summary>
    /// A fresh Guid for new and replacement receipts, the draft's own key when a draft is reopened;
    /// it goes unchanged into every Draft this screen builds.
    /// </summary>
    private readonly Guid _clientKey;
    /// <summary>
    /// Null except when opened by OpenDraftAsync; it feeds Title, the Id of every Draft and
    /// DeleteDraftAsync.
    /// </summary>
    private readonly long? _draftId;

    /// <summary>
    /// Keyed by product id and empty until a supplier is chosen; it is rebuilt every time
    /// SupplierId changes.
    /// </summary>
    private IReadOnlyDictionary<int, SupplierProduct> _remembered = new Dictionary<int, SupplierProduct>();
    /// <summary>
    /// The whole catalog, read by every scan, search and line prefill; it is reloaded after a
    /// product is added on top, otherwise AddAsync would not find the new id.
    /// </summary>
    private IReadOnlyList<ProductListItem> _products = Array.Empty<ProductListItem>();
    /// <summary>
    /// Set when the duplicate warning is first shown and cleared with it, so the next Save posts
    /// instead of warning again.
    /// </summary>
    private bool _duplicateConfirmed;
    /// <summary>
    /// Set only by ReplacementAsync; the id goes into Draft so the saved receipt is linked to the
    /// return, and the number is used only by Title.
    /// </summary>
    private long? _replacesReturnId;
    private string? _replacesReturnNo;

    /// <summary>
    /// Private so that every instance is built by a factory that also loads its data; the invoice
    /// date starts as today's date.
    /// </summary>
    private ReceiveGoodsViewModel(IGoodsReceipts receipts, IProductCatalog catalog, Guid clientKey,
        long? draftId, DateOnly today)
    {
        _receipts = receipts;
        _catalog = catalog;
        _clientKey = clientKey;
        _draftId = draftId;
        InvoiceDateText = GoodsReceiptRules.FormatDate(today);
    }

    /// <summary>The active suppliers to choose from.</summary>
    public IReadOnlyList<SupplierListItem> Suppliers { get; private set; } = Array.Empty<SupplierListItem>();
    /// <summary>
    /// Order matters: ShowErrors matches engine line errors by list index, and AddAsync merges a
    /// repeated product only into the last line.
    /// </summary>
    public ObservableCollection<ReceiptLineViewModel> Lines { get; } = [];

    [ObservableProperty]
    public partial int? SupplierId { get; set; }
    [ObservableProperty]
    public partial string InvoiceNo { get; set; } = string.Empty;
    [ObservableProperty]
    public partial string InvoiceDateText { get; set; }
    [ObservableProperty]
    public partial string Notes { get; set; } = string.Empty;
    [ObservableProperty]
    public partial string SearchText { get; set; } = string.Empty;
    [ObservableProperty]
    public partial IReadOnlyList<ProductMatch> Matches { get; set; } = Array.Empty<ProductMatch>();
    /// <summary>The row Return adds — the first match unless another one is picked.</summary>
    [ObservableProperty]
    public partial ProductMatch? SelectedMatch { get; set; }
    /// <summary>Said under the search box when a scanned barcode belongs to no product.</summary>
    [ObservableProperty]
    public partial string? SearchNote { get; set; }

    [ObservableProperty]
    public partial string? SupplierError { get; set; }
    [ObservableProperty]
    public partial string? InvoiceNoError { get; set; }
    [ObservableProperty]
    public partial string? InvoiceDateError { get; set; }
    [ObservableProperty]
    public partial string? NotesError { get; set; }
    [ObservableProperty]
    public partial string? LinesError { get; set; }
    [ObservableProperty]
    public partial string? FormError { get; set; }
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SaveLabel))]
    public partial string? DuplicateWarning { get; set; }
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsDiscardPromptOpen), nameof(HasPrompt))]
    public partial bool DiscardAsked { get; set; }
    /// <summary>
    /// Disables both save commands while an engine call runs, so a second press cannot start
    /// another call.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand), nameof(SaveDraftCommand))]
    public partial bool IsBusy { get; set; }

    /// <remarks>Remembered for every receipt opened while the program runs.</remarks>
    private static bool s_moreColumns;
    [ObservableProperty]
    public partial bool UpdateCosts { get; set; } = true;
    /// <summary>
    /// Starts from the preference kept for the whole run, so a new receipt opens with the columns
    /// as the user last left them.
    /// </summary>
    [ObservableProperty]
    public partial bool ShowMoreColumns { get; set; } = s_moreColumns;
    [ObservableProperty]
    public partial bool PaidNow { get; set; }
    /// <summary>
    /// Defaults to the first payment method on offer.
    /// </summary>
    [ObservableProperty]
    public partial MethodOption PaidNowMethod { get; set; } = MethodOption.All[0];
    public IReadOnlyList<MethodOption> PayMethods => MethodOption.All;
    public bool HasMatches => Matches.Count > 0;

    public IReadOnlyList<ShortcutHint> Shortcuts { get; } =
    [
        new(["Scan"], "Add item"),
        new(["F2"], "Search items"),
        new(["Ctrl", "Enter"], "Save receipt"),
        new(["Ctrl", "S"], "Save draft"),
        new(["Esc"], "Close"),
    ];

    /// <summary>
    /// A replacement's title wins over the draft title; a plain new receipt reads "Receive goods".
    /// </summary>
    public string Title => _replacesReturnNo is { } no ? $"Receive replacement for {no}" :
        _draftId is not null ? "Receive goods · draft" : "Receive goods";

    /// <summary>True when the screen was opened on a saved draft.</summary>
    public bool IsDraft => _draftId is not null;

    /// <summary>A new, empty receipt — with the supplier already chosen when one is given and still active.</summary>
    public static async Task<ReceiveGoodsViewModel> StartAsync(IGoodsReceipts receipts, IProductCatalog catalog,
        DateOnly today, int? supplierId = null)
    {
        var vm = new ReceiveGoodsViewModel(receipts, catalog, Guid.NewGuid(), null, today);
        await vm.LoadAsync();
        // The supplier is preselected only if it is in the active list; setting SupplierId fires
        // OnSupplierIdChanged, which loads the remembered products.
        if (supplierId is { } id && vm.Suppliers.Any(s => s.Id == id))
            vm.SupplierId = id;
        return vm;
    }

    /// <summary>Reopens a saved draft with every line as it was saved.</summary>
    public static async Task<ReceiveGoodsViewModel> OpenDraftAsync(IGoodsReceipts receipts, IProductCatalog catalog,
        ReceiptDetail draft, DateOnly today)
    {
        var r = draft.Receipt;
        // The draft's own client key and id are kept, so a later draft save or post replaces this
        // draft.
        var vm = new ReceiveGoodsViewModel(receipts, catalog, r.ClientKey, r.Id, today);
        await vm.LoadAsync();
        if (vm.Suppliers.Any(s => s.Id == r.SupplierId))
        {
            // Awaited here so the map is filled before the factory returns; the change handler
            // started by the next assignment loads it again on its own.
            vm._remembered = (await receipts.RememberedAsync(r.SupplierId)).ToDictionary(p => p.ProductId);
            vm.SupplierId = r.SupplierId;
        }
        else vm.SupplierError = $"{draft.SupplierName} is inactive now. Choose another supplier or make it active.";
        vm.InvoiceNo = r.InvoiceNo ?? string.Empty;
        vm.InvoiceDateText = r.InvoiceDate is { } d ? GoodsReceiptRules.FormatDate(d) : string.Empty;
        vm.Notes = r.Notes ?? string.Empty;
        foreach (var l in r.Lines)
        {
            // The product may no longer be in the catalog; the line then falls back to the saved
            // name, a tablet unit, no barcode and no expiry tracking.
            var p = vm._products.FirstOrDefault(p => p.Id == l.ProductId);
            var line = vm.NewLine(l.ProductId, l.NameSnapshot, p?.Unit ?? ProductUnit.Piece, p?.Barcode, p?.TrackExpiry ?? false);
            line.Packs = p?.Packs;
            line.SellingPrice = p?.Price;
            line.QtyText = l.Qty.ToString(Display);
            // A pack size of 1 or less is shown as an empty box.
            line.PackSizeText = l.PackSize > 1 ? l.PackSize.ToString(Display) : string.Empty;
            line.CostText = ProductRules.FormatAmount(l.Cost);
            line.BonusText = line.Boxes(l.Bonus);
            line.RejectedText = line.Boxes(l.Rejected);
            // Opens the extra columns for this receipt only, leaving the remembered preference
            // unchanged.
            if (l.Bonus > 0 || l.Rejected > 0) vm.ShowColumnsForNow();
            line.ItemCode = l.SupplierItemCode ?? string.Empty;
            line.ExpiryText = l.ExpiryDate is { } e ? GoodsReceiptRules.FormatDate(e) : string.Empty;
            line.BatchText = l.BatchNo ?? string.Empty;
            vm.Lines.Add(line);
        }
        // Refreshes the footer; it also marks the screen as changed, which is why the flag is
        // cleared right after.
        vm.OnLinesChanged();
        // What was just loaded is already saved as the draft; only edits from here on count as changes.
        vm._changedSinceOpen = false;
        return vm;
    }

    /// <summary>Where Return Supplier lands — the same screen, prefilled from the return, and Save links the receipt to it.</summary>
    /// <remarks>The invoice number and date are typed again; the returned lines come across with their
    /// quantities and a cost of zero.</remarks>
    public static async Task<ReceiveGoodsViewModel> ReplacementAsync(IGoodsReceipts receipts, IProductCatalog catalog,
        DateOnly today, ReturnDetail ret)
    {
        // The object initializer sets the private return fields before LoadAsync, so Title and
        // Draft see them from the start.
        var vm = new ReceiveGoodsViewModel(receipts, catalog, Guid.NewGuid(), null, today)
        {
            _replacesReturnId = ret.Return.Id,
            _replacesReturnNo = ret.Return.ReturnNo,
        };
        await vm.LoadAsync();
        if (vm.Suppliers.Any(s => s.Id == ret.Return.SupplierId))
        {
            vm._remembered = (await receipts.RememberedAsync(ret.Return.SupplierId)).ToDictionary(p => p.ProductId);
            vm.SupplierId = ret.Return.SupplierId;
        }
        else vm.SupplierError = $"{ret.SupplierName} is inactive now. Make it active to receive the replacement.";
        // Lines come across in the return's own line order.
        foreach (var l in ret.Return.Lines.OrderBy(l => l.LineNo))
        {
            var p = vm._products.FirstOrDefault(p => p.Id == l.ProductId);
            var line = vm.NewLine(l.ProductId, l.NameSnapshot, p?.Unit ?? ProductUnit.Piece, p?.Barcode, p?.TrackExpiry ?? false);
            line.Packs = p?.Packs;
            line.SellingPrice = p?.Price;
            line.QtyText = l.Qty.ToString(Display);
            // Replaced goods come in at no cost.
            line.CostText = "0";
            vm.Lines.Add(line);
        }
        // The notes are prefilled with the return number and can still be edited.
        vm.Notes = $"Replacement for {ret.Return.ReturnNo}";
        vm.OnLinesChanged();
        return vm;
    }

    /// <summary>Loads the suppliers and the product catalog.</summary>
    private async Task LoadAsync()
    {
        Suppliers = await _receipts.SuppliersAsync();
        _products = await _catalog.ListAsync();
        // Suppliers is a plain property, so its change is announced by hand once both loads are
        // done.
        OnPropertyChanged(nameof(Suppliers));
    }

    private Func<string?, string?, Task<int?>>? _addProductOnTop;
    /// <summary>Set by the shell to add a product on top of this screen, given a name or a barcode to start from; gives back the new product's id.</summary>
    public Func<string?, string?, Task<int?>>? AddProductOnTop
    {
        get => _addProductOnTop;
        set
        {
            _addProductOnTop = value;
            // Whether the add-product button shows depends on this callback being set, so its
            // visibility is refreshed.
            OnPropertyChanged(nameof(ShowAddProduct));
        }
    }
    /// <summary>
    /// Only a non-blank term with no matches gives text; for example, "  xyz " gives "No product
    /// matches “xyz”."
    /// </summary>
    public string? NoMatchText => SearchText.Trim() is { Length: > 0 } term && Matches.Count == 0
        ? $"No product matches “{term}”." : null;
    /// <summary>
    /// Needs the shell's callback and either an unknown scanned barcode or a search with no
    /// matches.
    /// </summary>
    public bool ShowAddProduct => AddProductOnTop is not null && (_unknownBarcode is not null || NoMatchText is not null);

    /// <summary>Adds the product that was searched or scanned for, then puts it on the receipt.</summary>
    [RelayCommand]
    private async Task AddNewProductAsync()
    {
        if (AddProductOnTop is null) return;
        // An unknown barcode takes priority; the search text is offered as the name only when no
        // barcode is pending.
        var barcode = _unknownBarcode;
        var name = barcode is null ? SearchText.Trim() : null;
        // A null id means nothing was added, and the screen is left as it was.
        if (await AddProductOnTop(name, barcode) is not { } id) return;
        _unknownBarcode = null;
        SearchNote = null;
        SearchText = string.Empty;
        // Reloaded so AddAsync can find the new id; AddAsync silently adds nothing for a product
        // missing from _products.
        _products = await _catalog.ListAsync();
        OnPropertyChanged(nameof(ShowAddProduct));
        await AddAsync(id);
    }

    private Func<Task<int?>>? _addSupplierOnTop;
    /// <summary>Set by the shell to add a supplier on top of this screen; gives back the new supplier's id.</summary>
    public Func<Task<int?>>? AddSupplierOnTop
    {
        get => _addSupplierOnTop;
        set
        {
            _addSupplierOnTop = value;
            // The add-supplier command can run only while this callback is set.
            AddSupplierCommand.NotifyCanExecuteChanged();
        }
    }

    private bool CanAddSupplier() => AddSupplierOnTop is not null;

    /// <summary>Asks the shell to add a supplier on top, then selects it here.</summary>
    [RelayCommand(CanExecute = nameof(CanAddSupplier))]
    private async Task AddSupplierAsync()
    {
        // Returns without change when nothing was added; otherwise the list is reloaded so the new
        // supplier is in it before it is selected.
        if (AddSupplierOnTop is null || await AddSupplierOnTop() is not { } id) return;
        Suppliers = await _receipts.SuppliersAsync();
        OnPropertyChanged(nameof(Suppliers));
        SupplierId = id;
    }

    public bool IsDiscardPromptOpen => DiscardAsked;
    /// <summary>
    /// Save and OnScanned both do nothing while a prompt is open.
    /// </summary>
    public bool HasPrompt => IsDiscardPromptOpen;
    /// <summary>Reads "Save anyway" once a duplicate invoice has been warned about.</summary>
    public string SaveLabel => DuplicateWarning is null ? "Save receipt" : "Save anyway";
    /// <summary>Whether a payment can be recorded together with the receipt.</summary>
    public bool CanPayNow => _receipts.CanPayNow;
    public bool HasLines => Lines.Count > 0;
    /// <summary>Set while the columns are shown for this receipt only, so the remembered preference is left alone.</summary>
    private bool _autoShowing;
    /// <summary>
    /// The flag brackets the assignment so OnShowMoreColumnsChanged skips writing s_moreColumns.
    /// </summary>
    private void ShowColumnsForNow()
    {
        _autoShowing = true;
        ShowMoreColumns = true;
        _autoShowing = false;
    }
    [RelayCommand]
    private void ToggleColumns() => ShowMoreColumns = !ShowMoreColumns;

    /// <summary>Said under the supplier picker.</summary>
    public string SupplierHint => SupplierId is null ? "Only active suppliers are listed" :
        _remembered.Count == 0 ? "Nothing received from this supplier yet" :
            $"{_remembered.Count} {(_remembered.Count == 1 ? "product" : "products")} remembered from earlier deliveries";
    public string ItemsText => Lines.Count.ToString("N0", Display) + (Lines.Count == 1 ? " item" : " items");
    public string StockText
    {
        get
        {
            // A null Valid marks a line that cannot be counted yet.
            var valid = Lines.Select(l => l.Valid).ToList();
            var qty = valid.Sum(l => l?.StockQty ?? 0);
            // Only valid lines are summed; for example, valid lines of 10 and 5 next to one
            // invalid line give "+15 into stock so far".
            return "+" + qty.ToString("N0", Display) + " into stock" + (valid.Any(v => v is null) ? " so far" : string.Empty);
        }
    }
    /// <remarks>What the invoice comes to.</remarks>
    public string TotalText => "Rs " + Pos.Core.Billing.Money.Format(Lines.Sum(l => l.Valid?.Amount ?? 0));

    /// <summary>A barcode from the scanner: adds its product, or says that no product has it.</summary>
    public void OnScanned(string code)
    {
        // Scans are ignored while the discard prompt is open.
        if (HasPrompt) return;
        // The code is trimmed once here and again for each use below; the first product that
        // HasBarcode accepts wins.
        if (_products.FirstOrDefault(p => p.HasBarcode(code.Trim())) is not { } hit)
        {
            // Clearing the box before _unknownBarcode is set matters, because OnSearchTextChanged
            // keeps the barcode only when the new text is empty.
            SearchText = string.Empty;
            if (AddProductOnTop is not null)
            {
                SearchNote = $"No product has the barcode {code.Trim()}.";
                _unknownBarcode = code.Trim();
                OnPropertyChanged(nameof(ShowAddProduct));
            }
            else
                SearchNote = $"No product has the barcode {code.Trim()}. Add it in Products first.";
            return;
        }
        _ = AddAsync(hit.Id);
    }

    [RelayCommand]
    private async Task AddMatchAsync(ProductMatch? match)
    {
        // An explicitly picked match wins; otherwise the selected match is used, and nothing
        // happens when both are null.
        if ((match ?? SelectedMatch) is { } hit) await AddAsync(hit.Id);
    }

    [RelayCommand]
    private void RemoveLine(ReceiptLineViewModel? line)
    {
        Lines.Remove(line!);
        // Refreshes the count, the footer and the changed flag that Close reads.
        OnLinesChanged();
    }

    /// <summary>The last scanned barcode that no product has, until something is typed in the search box.</summary>
    private string? _unknownBarcode;

    /// <remarks>
    /// Called for a scan <em>and</em> for a search result. The same product as the last line again
    /// raises that line's quantity by one instead of adding a row.
    /// </remarks>
    public async Task AddAsync(int productId)
    {
        SearchText = string.Empty;
        LinesError = null;
        // Merging needs the quantity to parse with NumberStyles.None, so "3" becomes "4", while
        // "2.5", "-1" or an empty box adds a new line instead.
        if (Lines.LastOrDefault() is { } last && last.ProductId == productId
            && int.TryParse(last.QtyText, NumberStyles.None, Display, out var n))
        {
            last.QtyText = (n + 1).ToString(Display);
            // The cursor goes back to the search box, so the next scan carries on without moving
            // to the line.
            FocusSearchRequested?.Invoke();
            return;
        }
        // A product missing from the catalog adds nothing and raises no error.
        if (_products.FirstOrDefault(p => p.Id == productId) is not { } product) return;
        var line = NewLine(product.Id, product.Name, product.Unit, product.Barcode, product.TrackExpiry);
        line.Packs = product.Packs;
        line.SellingPrice = product.Price;
        if (_remembered.TryGetValue(product.Id, out var remembered))
        {
            // The supplier's remembered pack size, last cost and item code prefill the line.
            line.PackSizeText = remembered.PackSize > 1 ? remembered.PackSize.ToString(Display) : string.Empty;
            line.CostText = ProductRules.FormatAmount(remembered.LastCost);
            line.ItemCode = remembered.SupplierItemCode ?? string.Empty;
            // Remembered at another pack size: the cost is restated for the product's own box.
            if (product.Packs is { } packs && remembered.PackSize != packs.TabletsPerBox)
            {
                // For example, a remembered cost of 50 for a pack of 10, with the product boxed in
                // 20, becomes 50 / 10 × 20 = 100; Math.Max keeps a pack size of 0 from dividing by
                // zero.
                line.PackSizeText = packs.TabletsPerBox.ToString(Display);
                line.CostText = ProductRules.FormatAmount(Math.Round(remembered.LastCost
                    / Math.Max(remembered.PackSize, 1) * packs.TabletsPerBox, 2));
            }
        }
        else if (product.Packs is { } packs)
        {
            // Nothing remembered from this supplier: the product's cost per unit, times the box.
            line.PackSizeText = packs.TabletsPerBox.ToString(Display);
            // For example, a unit cost of 1.25 in a box of 30 gives 37.50; with no catalog cost
            // the pack size is still set and the cost is left blank.
            if ((await _catalog.GetAsync(product.Id))?.Cost is { } cost)
                line.CostText = ProductRules.FormatAmount(Math.Round(cost * packs.TabletsPerBox, 2));
        }
        else if ((await _catalog.GetAsync(product.Id))?.Cost is { } cost)
            line.CostText = ProductRules.FormatAmount(cost);
        // The line is added only after any catalog lookup finishes, so it appears fully prefilled.
        Lines.Add(line);
        OnLinesChanged();
        // The cursor moves to the new line, so its quantity and cost can be typed next.
        FocusLineRequested?.Invoke(line);
    }

    /// <summary>
    /// Each line gets a callback that marks the screen changed and refreshes the footer; the item
    /// count is left alone because a line edit does not change it.
    /// </summary>
    private ReceiptLineViewModel NewLine(int productId, string name, ProductUnit unit, string? barcode,
        bool tracksExpiry = false) =>
        new(productId, name, unit, barcode, () => { _changedSinceOpen = true; OnTotalsChanged(); }, tracksExpiry);

    /// <summary>
    /// Read by Close to decide whether an unchanged draft may close without asking.
    /// </summary>
    private bool _changedSinceOpen;
    /// <summary>Close has something worth asking before throwing away.</summary>
    private void OnLinesChanged()
    {
        // Also set by every line edit through the callback given in NewLine.
        _changedSinceOpen = true;
        OnPropertyChanged(nameof(HasLines));
        OnPropertyChanged(nameof(ItemsText));
        OnTotalsChanged();
    }
    /// <summary>The footer figures follow every edit of a line.</summary>
    private void OnTotalsChanged()
    {
        OnPropertyChanged(nameof(StockText));
        OnPropertyChanged(nameof(TotalText));
    }

    private bool CanSave() => !IsBusy;
    /// <summary>
    /// A different supplier or invoice number has to be checked and warned about afresh before it
    /// can be saved over a duplicate.
    /// </summary>
    private void ClearWarning()
    {
        DuplicateWarning = null;
        _duplicateConfirmed = false;
    }
    [RelayCommand(CanExecute = nameof(CanSave))]
    private async Task SaveAsync()
    {
        // Save does nothing while the discard prompt is open.
        if (HasPrompt) return;
        IsBusy = true;
        FormError = null;
        try
        {
            // Draft is rebuilt from the screen for the check, and again in PostAsync for the post.
            switch (await _receipts.CheckAsync(Draft()))
            {
                // Invalid shows the errors and posts nothing; Refused shows one message for the
                // whole form.
                case ReceiptCheck.Invalid{ Errors: var errors }: ShowErrors(errors); break;
                case ReceiptCheck.Refused{ Message: var message }: FormError = message; break;
                case ReceiptCheck.Ready{ DuplicateInvoice: var duplicate, CostChanges: var changes }:
                    // Clears every field and line error left from an earlier attempt.
                    ShowErrors(null);
                    if (duplicate is not null && !_duplicateConfirmed)
                    {
                        // Warned once; the next Save goes through.
                        DuplicateWarning = duplicate;
                        _duplicateConfirmed = true;  // the next press is the deliberate second attempt
                        break;
                    }
                    // With UpdateCosts on, every product the engine reports a cost change for is
                    // named; with it off, an empty list is passed.
                    await PostAsync(UpdateCosts ? changes.Select(c => c.ProductId).ToList() : new List<int>());
                    break;
            }
        }
        finally { IsBusy = false; }
    }

    [RelayCommand(CanExecute = nameof(CanSave))]
    private async Task SaveDraftAsync()
    {
        DiscardAsked = false;  // saving a draft answers the discard prompt too
        IsBusy = true;
        FormError = null;
        try
        {
            switch (await _receipts.SaveDraftAsync(Draft()))
            {
                // A saved draft closes the screen and hands the receipt to the shell.
                case ReceiptResult.Saved{ Receipt: var receipt }: Closed?.Invoke(receipt); break;
                case ReceiptResult.Invalid{ Errors: var errors }: ShowErrors(errors); break;
                case ReceiptResult.Refused{ Message: var message }: FormError = message; break;
            }
        }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private void Close()
    {
        // Esc while the discard prompt is open only closes the prompt.
        if (IsDiscardPromptOpen) { DiscardAsked = false; return; }
        // A draft that has not changed since it opened, and a screen with nothing on it, close as
        // they are — there is nothing there to be decided about, so asking would be wrong.
        if (Lines.Count == 0 || (IsDraft && !_changedSinceOpen)) { Closed?.Invoke(null); return; }
        // Anything else on the screen is worth asking about before it is thrown away.
        DiscardAsked = true;
    }
    [RelayCommand]
    private void Discard() { DiscardAsked = false; Closed?.Invoke(null); }
    [RelayCommand]
    private void KeepEditing() => DiscardAsked = false;
    /// <summary>Throws the draft away entirely, where Close only leaves it behind.</summary>
    [RelayCommand]
    private async Task DeleteDraftAsync()
    {
        // Only a reopened draft has an id; the screen closes only when the deletion reports
        // success.
        if (_draftId is { } id && await _receipts.DeleteDraftAsync(id)) Closed?.Invoke(null);
    }

    private async Task PostAsync(IReadOnlyCollection<int> updateCostFor)
    {
        // Handles the same three outcomes as a draft save.
        switch (await _receipts.PostAsync(Draft(), updateCostFor))
        {
            case ReceiptResult.Saved{ Receipt: var receipt }: Closed?.Invoke(receipt); break;
            case ReceiptResult.Invalid{ Errors: var errors }: ShowErrors(errors); break;
            case ReceiptResult.Refused{ Message: var message }: FormError = message; break;
        }
    }

    // ------------------------------------------------------------------------

    /// <summary>Asks the view to put the cursor back in the search box.</summary>
    public event Action? FocusSearchRequested;
    /// <summary>Asks the view to put the cursor on a line — a new one, or the first one with an error.</summary>
    public event Action<ReceiptLineViewModel>? FocusLineRequested;

    private void ShowErrors(ReceiptErrors? errors)
    {
        // A null errors value clears every field error here and every line error below.
        SupplierError = errors?.Fields.GetValueOrDefault(ReceiptField.Supplier);
        InvoiceNoError = errors?.Fields.GetValueOrDefault(ReceiptField.InvoiceNo);
        InvoiceDateError = errors?.Fields.GetValueOrDefault(ReceiptField.InvoiceDate);
        NotesError = errors?.Fields.GetValueOrDefault(ReceiptField.Notes);
        LinesError = errors?.Fields.GetValueOrDefault(ReceiptField.Lines);
        for (var i = 0; i < Lines.Count; i++)
            Lines[i].ShowErrors(errors?.Lines.GetValueOrDefault(i));
        // Errors in the pack size, bonus or rejected columns open those columns for this receipt
        // so they can be seen.
        if (Lines.Any(l => l.PackSizeError is not null || l.BonusError is not null || l.RejectedError is not null))
            ShowColumnsForNow();
        // A line error and nothing else: the cursor is off at the bottom while the bad number is
        // somewhere above it, so it goes to the first line in error.
        if (errors is not null && errors.Lines.Count > 0 && errors.Fields.Count == 0)
            FocusLineRequested?.Invoke(Lines[errors.Lines.Keys.Min()]);
    }

    /// <summary>What the engine is going to be asked — everything that is being asked, not everything that has been keyed.</summary>
    private ReceiptDraft Draft() => new()
    {
        // A save on top of a draft replaces it.
        Id = _draftId,
        ClientKey = _clientKey,
        SupplierId = SupplierId,
        InvoiceNo = InvoiceNo,
        InvoiceDateText = InvoiceDateText,
        Notes = Notes,
        Lines = Lines.Select(l => l.ToDraft()).ToList(),
        ReplacesReturnId = _replacesReturnId,
        // Paid now only counts where a payment can be recorded with the receipt.
        PaidNow = PaidNow && CanPayNow ? PaidNowMethod?.Value ?? PaymentMethod.Cash : null,
    };

    /// <summary>
    /// Raised with null when the screen is left without saving or a draft is deleted, and with the
    /// receipt after a successful save.
    /// </summary>
    public event Action<GoodsReceipt?>? Closed;

    /// <summary>
    /// Runs without being awaited by the setter; lines already on the receipt keep their prefilled
    /// costs and pack sizes.
    /// </summary>
    async partial void OnSupplierIdChanged(int? value)
    {
        SupplierError = null;
        // A null supplier leaves an empty map, so later lines are prefilled only from the catalog.
        _remembered = value is { } id
            ? (await _receipts.RememberedAsync(id)).ToDictionary(p => p.ProductId)
            : new Dictionary<int, SupplierProduct>();
        ClearWarning();
        OnPropertyChanged(nameof(SupplierHint));
    }

    partial void OnInvoiceNoChanged(string value)
    {
        InvoiceNoError = null;
        // A new invoice number has to be checked for duplicates again before it can be saved over
        // one.
        ClearWarning();
    }

    /// <summary>
    /// Editing the date clears its error until the next check.
    /// </summary>
    partial void OnInvoiceDateTextChanged(string value) => InvoiceDateError = null;

    /// <summary>
    /// Editing the notes clears their error until the next check.
    /// </summary>
    partial void OnNotesChanged(string value) => NotesError = null;

    partial void OnSearchTextChanged(string value)
    {
        SearchNote = null;
        // Typing any character forgets the unknown barcode, but an empty value keeps it, so the
        // clear done in OnScanned does not undo it.
        if (value.Length > 0) _unknownBarcode = null;
        var term = value.Trim();
        // Names match anywhere, ignoring case in the current culture, and barcodes match only by
        // prefix; the first eight hits in catalog order are kept, so "890" finds barcodes starting
        // with 890.
        Matches = term.Length == 0 ? new List<ProductMatch>() : _products
            .Where(p => p.Name.Contains(term, StringComparison.CurrentCultureIgnoreCase)
                || (p.Barcode is not null && p.Barcode.StartsWith(term, StringComparison.OrdinalIgnoreCase)))
            .Take(MaxMatches)
            .Select(p => new ProductMatch(p.Id, p.Name, p.Barcode, p.Unit, p.StockQty))
            .ToList();
        // The first match becomes the row that Return adds.
        SelectedMatch = Matches.FirstOrDefault();
        OnPropertyChanged(nameof(HasMatches));
        OnPropertyChanged(nameof(NoMatchText));
        OnPropertyChanged(nameof(ShowAddProduct));
    }

    partial void OnShowMoreColumnsChanged(bool value)
    {
        // Only changes the user makes are remembered; automatic openings are bracketed by
        // _autoShowing.
        if (!_autoShowing) s_moreColumns = value;
    }
}
