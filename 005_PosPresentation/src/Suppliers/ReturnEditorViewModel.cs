/*
 * Drives an editor for a return of goods to a supplier. The factory methods load the suppliers and
 * the product list, and can seed lines from an expiry row, a receipt or a saved draft. Scans and
 * search picks go through AddAsync, which either raises the last line's quantity or appends a line
 * whose value comes from the supplier's last costs. Both saves build a ReturnDraft from the lines
 * being sent and pass it to RunAsync, which closes on success or puts errors back on the form. The
 * _changed, _filling and _saved flags decide whether closing asks first, whether a value counts as
 * typed, and whether a repeat save is ignored.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pos.Core.Billing;
using Pos.Core.Catalog;
using Pos.Core.Inventory;
using Pos.Core.Suppliers;
using Pos.Presentation.Shell;

namespace Pos.Presentation.Suppliers;

/// <summary>
/// Send goods back to their supplier. Scan, type a quantity, pick a reason and save —
/// stock leaves and the supplier's account is deducted.
/// </summary>
public sealed partial class ReturnEditorViewModel : ObservableObject
{
    /// <summary>
    /// A fixed culture, so counts, dates and "N0" separators read the same whatever the machine's
    /// regional settings are.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Display =
        System.Globalization.CultureInfo.GetCultureInfo("en-US");

    private readonly ISupplierReturns _returns;
    private readonly IProductCatalog _catalog;
    /// <summary>
    /// Made fresh for a new return or taken from a draft, then sent with every save, so each save
    /// from this editor carries the same key.
    /// </summary>
    private readonly Guid _clientKey;
    /// <summary>
    /// Null for a new return and set only by OpenDraftAsync; it switches the title and is the only
    /// id DeleteDraftAsync can act on.
    /// </summary>
    private readonly long? _draftId;
    /// <summary>
    /// Marks unsaved edits: any line edit or change in line count sets it, and OpenDraftAsync
    /// clears it once, so a draft that was only opened closes without the discard prompt.
    /// </summary>
    private bool _changed;
    /// <summary>
    /// Loaded once in LoadAsync; scans, search, line barcodes and the tablet check all look
    /// products up here, so a product added to the catalog after opening is not found.
    /// </summary>
    private IReadOnlyList<ProductListItem> _products = [];
    private Func<Task<int?>>? _addSupplierOnTop;

    [RelayCommand(CanExecute = nameof(CanAddSupplier))]
    private async Task AddSupplierAsync()
    {
        if (_addSupplierOnTop is null) return;
        // A null id means the supplier sheet closed without adding anyone, so nothing changes.
        if (await _addSupplierOnTop() is not { } id) return;
        // The list is reloaded before the id is chosen so the new supplier is already among the
        // choices; setting SupplierId then refills line values from its costs.
        Suppliers = await _returns.SuppliersAsync();
        OnPropertyChanged(nameof(Suppliers));
        SupplierId = id;
    }

    /// <summary>The shell opens <see cref="SupplierFormViewModel"/> above this sheet and
    /// hands back the new supplier's id, so a return that ran ahead of time is one step.</summary>
    public Func<Task<int?>>? AddSupplierOnTop
    {
        get => _addSupplierOnTop;
        // Re-evaluates the command, so adding a supplier is offered only while a callback is set.
        set { _addSupplierOnTop = value; AddSupplierCommand.NotifyCanExecuteChanged(); }
    }

    private bool CanAddSupplier() => _addSupplierOnTop is not null;

    public IReadOnlyList<SupplierListItem> Suppliers { get; private set; } = [];
    public ObservableCollection<ReturnLineViewModel> Lines { get; } = [];

    /// <summary>What the return says to whoever takes the goods back.</summary>
    [ObservableProperty] private string _notes = string.Empty;
    /// <summary>What is being typed to find the product to add.</summary>
    [ObservableProperty] private string _searchText = string.Empty;
    [ObservableProperty] private IReadOnlyList<ProductMatch> _matches = [];
    [ObservableProperty] private ProductMatch? _selectedMatch;
    [ObservableProperty] private string? _searchNote;
    [ObservableProperty] private string? _supplierError;
    [ObservableProperty] private string? _notesError;
    [ObservableProperty] private string? _linesError;
    [ObservableProperty] private string? _formError;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsDiscardPromptOpen))]
    private bool _discardAsked;
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand), nameof(SaveDraftCommand))]
    private bool _isBusy;
    [ObservableProperty] private bool _printSlip;

    public IReadOnlyList<ShortcutHint> Shortcuts { get; } =
    [
        new(["Scan"], "Add item"),
        new(["F2"], "Search items"),
        new(["Ctrl", "Enter"], "Save return"),
        new(["Esc"], "Close"),
    ];

    private ReturnEditorViewModel(
        ISupplierReturns returns,
        IProductCatalog catalog,
        Guid clientKey,
        long? draftId)
    {
        _returns = returns;
        _catalog = catalog;
        _clientKey = clientKey;
        _draftId = draftId;
    }

    public static async Task<ReturnEditorViewModel> StartAsync(
        ISupplierReturns returns, IProductCatalog catalog, int? supplierId = null)
    {
        var vm = new ReturnEditorViewModel(returns, catalog, Guid.NewGuid(), null);
        await vm.LoadAsync();
        // An id missing from the loaded list is ignored and leaves the supplier unchosen rather
        // than pointing at a supplier the list cannot show.
        if (supplierId is { } id && vm.Suppliers.Any(s => s.Id == id))
            vm.SupplierId = id;
        return vm;
    }

    /// <summary>Opens with a line already in it — an expiring batch whose supplier is
    /// known, so it starts there with the batch's quantity and reason filled in.</summary>
    public static async Task<ReturnEditorViewModel> FromExpiryAsync(
        ISupplierReturns returns, IProductCatalog catalog, ExpiryRow row)
    {
        var vm = await StartAsync(returns, catalog, row.Batch?.SupplierId);
        // The batch line is added only when its supplier is among the loaded suppliers; otherwise
        // the editor opens empty and the error below names the supplier.
        if (row.Batch is { } batch && vm.SupplierId is not null)
        {
            var product = vm._products.FirstOrDefault(p => p.Id == row.Product.Id);
            var line = vm.NewLine(row.Product.Id, row.Product.Name, product?.Barcode,
                batch.LineId, batch.BatchNo, batch.Expiry, batch.ReceiptNo);
            // An expired batch goes back as expired; one close to expiry as near expiry.
            line.QtyText = Math.Floor(row.EstimatedQty).ToString(System.Globalization.CultureInfo.InvariantCulture);
            line.Reason = ReasonOption.All.First(o =>
                o.Value == (row.State == ExpiryState.Expired ? ReturnReason.Expired : ReturnReason.NearExpiry));
            vm.Lines.Add(line);
            // The new line has no typed value, so it takes the supplier's last cost here.
            await vm.FillValuesAsync();
        }
        else if (row.Batch is not null)
        {
            vm.SupplierError = $"{row.Batch.SupplierName} is inactive. Make it active in Suppliers to return goods to it.";
        }
        // Raised even when no line was added, so counts and totals bind; this also marks the
        // editor as changed.
        vm.OnLinesChanged();
        return vm;
    }

    /// <summary>Opens with every line of a receipt that can still go back, quantities
    /// left blank. Null when the receipt has nothing that can be returned.</summary>
    public static async Task<ReturnEditorViewModel?> FromReceiptAsync(
        ISupplierReturns returns, IProductCatalog catalog, long receiptId, string receiptNo)
    {
        // A null result fails the positional pattern, so the receipt offers nothing and the open
        // ends with null.
        if (await returns.ReturnableAsync(receiptId) is not (var supplierId, var lines))
            return null;
        var vm = await StartAsync(returns, catalog, supplierId);
        foreach (var line in lines)
        {
            var product = vm._products.FirstOrDefault(p => p.Id == line.ProductId);
            var item = vm.NewLine(line.ProductId, line.Name, product?.Barcode,
                line.ReceiptLineId, line.BatchNo, line.ExpiryDate, receiptNo, line.Remaining);
            // Left blank on purpose: Sent drops receipt lines without a quantity, so only the
            // lines the user fills in are returned.
            item.QtyText = string.Empty;
            item.ValueText = ProductRules.FormatAmount(line.UnitCost);
            // The receipt's unit cost counts as typed, so FillValuesAsync never overwrites it with
            // the supplier's last cost.
            item.ValueTyped = true;
            vm.Lines.Add(item);
        }
        vm.OnLinesChanged();
        return vm;
    }

    /// <summary>Picks up a draft exactly as it was left — same key, so saving updates
    /// that row rather than leaving a second copy behind.</summary>
    public static async Task<ReturnEditorViewModel> OpenDraftAsync(
        ISupplierReturns returns, IProductCatalog catalog, ReturnDetail draft)
    {
        var saved = draft.Return;
        // Reusing the draft's key and id makes the title read as a draft and gives
        // DeleteDraftAsync an id.
        var vm = new ReturnEditorViewModel(returns, catalog, saved.ClientKey, saved.Id);
        await vm.LoadAsync();
        // A draft's supplier may have gone inactive since — say so there rather than
        // quietly changing who the draft is for when the Suppliers list filters it out.
        if (vm.Suppliers.Any(s => s.Id == saved.SupplierId))
            vm.SupplierId = saved.SupplierId;
        else
            vm.SupplierError = $"{draft.SupplierName} is inactive now. Choose another supplier or make it active.";
        vm.Notes = saved.Notes ?? string.Empty;
        // Lines are rebuilt in their saved order.
        foreach (var line in saved.Lines.OrderBy(l => l.LineNo))
        {
            var product = vm._products.FirstOrDefault(p => p.Id == line.ProductId);
            var item = vm.NewLine(line.ProductId, line.NameSnapshot, product?.Barcode,
                line.ReceiptLineId, line.BatchNo, line.ExpiryDate, null);
            item.QtyText = line.Qty.ToString(System.Globalization.CultureInfo.InvariantCulture);
            item.Reason = ReasonOption.All.First(o => o.Value == line.Reason);
            item.ValueText = ProductRules.FormatAmount(line.UnitValue);
            // Saved values stay as saved; the fill that ran when SupplierId was set found no lines
            // yet, and lines marked typed are skipped by later fills.
            item.ValueTyped = true;
            vm.Lines.Add(item);
        }
        vm.OnLinesChanged();
        // Building the lines raised change callbacks, so the flag is cleared only after all of
        // them.
        vm._changed = false;
        return vm;
    }

    /// <summary>Raised with the saved return, or null when closed without saving.</summary>
    public event Action<SupplierReturn>? Closed;
    /// <summary>Put the cursor in the search box — a scan must never have to be clicked for.</summary>
    public event Action? FocusSearchRequested;
    /// <summary>Put the cursor on a line's quantity.</summary>
    public event Action<ReturnLineViewModel>? FocusLineRequested;

    /// <summary>Whether the prompt to drop what was entered is showing.</summary>
    public bool IsDiscardPromptOpen => DiscardAsked;

    public string Title => _draftId is null ? "Return to supplier" : "Return to supplier · draft";

    /// <summary>True when the editor was opened on a saved draft.</summary>
    public bool IsDraft => _draftId is not null;

    public bool HasLines => Lines.Count > 0;
    public bool HasMatches => Matches.Count > 0;

    public string ItemsText
        => $"{Lines.Count.ToString("N0", Display)} {(Lines.Count == 1 ? "item" : "items")}";

    /// <summary>What leaves stock, which is not what was counted when the line takes packs.</summary>
    public string PiecesText
    {
        get
        {
            // Each line goes through the save rules with the reason forced to Other, so the chosen
            // reason has no effect on the total; a line that fails validation adds 0. The
            // validated quantity, not the typed one, is what is summed.
            var pieces = Lines.Select(l =>
                SupplierReturnRules.ValidateLine(l.Draft() with { Reason = ReturnReason.Other })
                    .Line?.Qty ?? 0).Sum();
            // "tablets" only when every line's product has Packs; one line without it, or no lines
            // at all, gives "pcs".
            bool tablets = Lines.Count > 0
                && Lines.All(l => _products.FirstOrDefault(p => p.Id == l.ProductId)?.Packs is not null);
            var text = pieces.ToString("N0", Display);
            return tablets ? $"{text} tablets leave stock" : $"{text} pcs leave stock";
        }
    }

    /// <summary>What the supplier's account stops owing.</summary>
    public string ClaimText
        => "Rs " + Money.Format(Lines.Select(l =>
            SupplierReturnRules.ValidateLine(l.Draft() with { Reason = ReturnReason.Other })
                .Line?.Amount ?? 0).Sum());

    private async Task LoadAsync()
    {
        // Callers pick SupplierId only after this returns, because the choice is checked against
        // this list and its change handler needs lines and products.
        Suppliers = await _returns.SuppliersAsync();
        _products = await _catalog.ListAsync();
        OnPropertyChanged(nameof(Suppliers));
    }

    /// <summary>A scanned code adds its product; an unknown code clears the search and says so.</summary>
    public void OnScanned(string code)
    {
        // Scans are ignored while the discard prompt is showing.
        if (DiscardAsked) return;
        // The code is trimmed before matching, so a scanner's trailing whitespace does not stop a
        // match.
        var product = _products.FirstOrDefault(p => p.HasBarcode(code.Trim()));
        if (product is null)
        {
            SearchText = string.Empty;
            SearchNote = $"No product has the barcode {code.Trim()}.";
            return;
        }
        // Not awaited, so the scan handler returns at once while the add finishes; a failure in it
        // is not seen here.
        _ = AddAsync(product.Id);
    }

    [RelayCommand]
    private async Task AddMatchAsync(ProductMatch? match)
    {
        // A match passed in wins over the highlighted one; with neither, nothing is added.
        if ((match ?? SelectedMatch) is { } chosen) await AddAsync(chosen.Id);
    }

    [RelayCommand]
    private void RemoveLine(ReturnLineViewModel? line)
    {
        Lines.Remove(line!);
        OnLinesChanged();
    }

    public async Task AddAsync(int productId)
    {
        // Clearing the search also empties the matches through OnSearchTextChanged.
        SearchText = string.Empty;
        LinesError = null;
        // The last line, not just any line — a scan after a different product was
        // added would otherwise stack on a product already on the return.
        if (Lines.LastOrDefault() is { ReceiptLineId: null } last
            && last.ProductId == productId
            && int.TryParse(last.QtyText, System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var q))
        {
            // Example: a last line for the same product holding "3" becomes "4". A receipt line,
            // or a quantity that is blank or not a plain unsigned integer, adds a new line
            // instead.
            last.QtyText = (q + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
            // Focus returns to search so the next scan lands there.
            FocusSearchRequested?.Invoke();
            return;
        }
        // An id not in the loaded products adds nothing.
        if (_products.FirstOrDefault(p => p.Id == productId) is not { } product) return;
        var line = NewLine(product.Id, product.Name, product.Barcode, null, null, null, null);
        Lines.Add(line);
        // The line is added before filling so it receives the supplier's last cost.
        await FillValuesAsync();
        OnLinesChanged();
        // The new line's quantity is focused so it can be typed over.
        FocusLineRequested?.Invoke(line);
    }

    [RelayCommand(CanExecute = nameof(CanSave))]
    private async Task SaveAsync()
    {
        // Ignores a save while the discard prompt shows, and any save after one has already
        // succeeded.
        if (DiscardAsked || _saved) return;
        await RunAsync(() => _returns.ReturnNowAsync(Draft(), PrintSlip));
    }

    /// <summary>
    /// Shares CanSave with Save, so both are disabled while a save is running.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSave))]
    private async Task SaveDraftAsync() => await RunAsync(() => _returns.SaveDraftAsync(Draft()));


    [RelayCommand]
    private void Close()
    {
        // Esc first dismisses an open discard prompt instead of closing.
        if (DiscardAsked) { DiscardAsked = false; return; }
        // A draft left as it was has nothing to discard and nothing to lose.
        if (Lines.Count == 0 || (IsDraft && !_changed))
        {
            // Null tells listeners the editor closed without saving.
            Closed?.Invoke(null!);
            return;
        }
        // Anything else asks first; Discard or KeepEditing answers the prompt.
        DiscardAsked = true;
    }
    [RelayCommand]
    private void Discard() { DiscardAsked = false; Closed?.Invoke(null!); }
    [RelayCommand]
    private void KeepEditing() => DiscardAsked = false;

    [RelayCommand]
    private async Task DeleteDraftAsync()
    {
        // Closes only when there is a draft id and the delete reports success; otherwise the
        // editor stays open.
        if (_draftId is { } id && await _returns.DeleteDraftAsync(id)) Closed?.Invoke(null!);
    }

    private bool CanSave() => !IsBusy;

    private async Task RunAsync(Func<Task<SupplierReturnResult>> save)
    {
        // IsBusy disables both save commands for the call and is reset in finally even if the save
        // throws.
        IsBusy = true;
        FormError = null;
        try
        {
            switch (await save())
            {
                case SupplierReturnResult.Saved { Return: var record }:
                    // Every outcome drops a pending discard prompt so the result is what shows.
                    DiscardAsked = false;
                    // Set before Closed is raised, so a save triggered while the editor closes
                    // finds it already set.
                    _saved = true;
                    Closed?.Invoke(record);
                    break;
                case SupplierReturnResult.Invalid { Errors: var errors }:
                    DiscardAsked = false;
                    ShowErrors(errors);
                    break;
                case SupplierReturnResult.Refused { Message: var message }:
                    DiscardAsked = false;
                    FormError = message;
                    break;
            }
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Fills each line's value with the supplier's last cost, unless the value
    /// was typed.</summary>
    private async Task FillValuesAsync()
    {
        // Runs on each supplier change and after lines are added; without a supplier or lines
        // there is nothing to price.
        if (SupplierId is not { } id || Lines.Count == 0) return;
        // One lookup per call, with each product id asked for once even when several lines share
        // it.
        var costs = await _returns.LastCostsAsync(id, Lines.Select(l => l.ProductId).Distinct().ToList());
        // While set, the handler added in NewLine does not mark values as typed; finally clears it
        // even if an assignment throws.
        _filling = true;
        try
        {
            foreach (var line in Lines.Where(l => !l.ValueTyped))
                line.ValueText = ProductRules.FormatAmount(costs.GetValueOrDefault(line.ProductId));
        }
        finally
        {
            _filling = false;
        }
    }

    private bool _filling;

    /// <summary>Set once saved, so a second save while the dialog closes does nothing.</summary>
    private bool _saved;

    [ObservableProperty] private int? _supplierId;

    /// <summary>
    /// A new supplier clears its error and reprices lines whose value was not typed; being async
    /// void, the setter does not wait for the repricing.
    /// </summary>
    async partial void OnSupplierIdChanged(int? value) { SupplierError = null; await FillValuesAsync(); }

    /// <summary>
    /// Editing the notes clears their error until the next save.
    /// </summary>
    partial void OnNotesChanged(string value) => NotesError = null;

    partial void OnSearchTextChanged(string value)
    {
        SearchNote = null;
        var term = value.Trim();
        // Example: "par" matches names containing it in any case and barcodes starting with it, at
        // most eight in catalog order; a blank term clears the list.
        Matches = term.Length == 0
            ? new List<ProductMatch>()
            : _products.Where(p =>
                p.Name.Contains(term, StringComparison.CurrentCultureIgnoreCase) ||
                (p.Barcode?.StartsWith(term, StringComparison.OrdinalIgnoreCase) ?? false))
              .Take(8)
              .Select(p => new ProductMatch(p.Id, p.Name, p.Barcode, p.Unit, p.StockQty))
              .ToList();
        // The first match is highlighted so AddMatch with no argument adds it.
        SelectedMatch = Matches.FirstOrDefault();
        // HasMatches is computed, so it is raised here along with the new list.
        OnPropertyChanged(nameof(HasMatches));
    }

    /// <summary>Builds a line whose detail names its batch, expiry, receipt and how much
    /// of it can still go back.</summary>
    private ReturnLineViewModel NewLine(
        int productId, string name, string? barcode,
        long? receiptLineId, string? batch, DateOnly? expiry, string? receiptNo,
        int? remaining = null)
    {
        // The present parts are joined with " · "; with none, the detail falls back to the barcode
        // and then to "No barcode".
        var parts = new List<string>();
        if (batch is not null) parts.Add($"Batch {batch}");
        if (expiry is { } e) parts.Add($"expires {e.ToString("d MMM yyyy", Display)}");
        if (receiptNo is not null) parts.Add($"from {receiptNo}");
        if (remaining is { } left) parts.Add(
            $"up to {left.ToString("N0", Display)} can go back");

        // Declared before it is assigned so the handler below can refer to the line it is attached
        // to.
        ReturnLineViewModel? line = null;
        // Every edit on the line marks the return changed and refreshes the totals.
        line = new ReturnLineViewModel(productId, name, barcode,
            () => { _changed = true; OnTotalsChanged(); },
            receiptLineId, batch, expiry)
        { Detail = parts.Count > 0 ? string.Join(" · ", parts) : barcode ?? "No barcode" };
        line.PropertyChanged += (_, args) =>
        {
            // Any ValueText change outside FillValuesAsync counts as typed, so later supplier
            // changes leave that value alone.
            if (args.PropertyName == nameof(ReturnLineViewModel.ValueText)
                && line is not null && !_filling)
                line.ValueTyped = true;
        };
        return line;
    }

    private void OnLinesChanged()
    {
        // Called after lines are added or removed, so counts and totals follow the collection.
        _changed = true;
        OnPropertyChanged(nameof(HasLines));
        OnPropertyChanged(nameof(ItemsText));
        OnTotalsChanged();
    }

    private void OnTotalsChanged()
    {
        OnPropertyChanged(nameof(PiecesText));
        OnPropertyChanged(nameof(ClaimText));
    }

    /// <summary>Receipt lines left blank are not sent — unless that leaves nothing, then
    /// every line goes so the empty return is reported.</summary>
    private List<ReturnLineViewModel> Sent()
    {
        // Lines not from a receipt always go; a receipt line goes only with a quantity typed.
        // Example: two receipt lines, one blank, plus one scanned line sends two lines.
        List<ReturnLineViewModel> sent =
            [..Lines.Where(l => l.Draft().ReceiptLineId is null || l.QtyText.Trim().Length > 0)];
        // When every line is a blank receipt line, all of them are sent so validation can report
        // the empty return.
        return sent.Count > 0 ? sent : [..Lines];
    }

    /// <summary>
    /// Id stays null for a new return; the client key ties repeat saves together.
    /// </summary>
    private ReturnDraft Draft() => new()
    {
        Id = _draftId,
        ClientKey = _clientKey,
        SupplierId = SupplierId,
        Notes = Notes,
        Lines = [.. Sent().Select(l => l.Draft())],
    };

    private void ShowErrors(ReturnErrors errors)
    {
        // A field missing from the errors gets the default, which clears any message left from an
        // earlier save.
        SupplierError = errors.Fields.GetValueOrDefault(ReturnField.Supplier);
        NotesError = errors.Fields.GetValueOrDefault(ReturnField.Notes);
        LinesError = errors.Fields.GetValueOrDefault(ReturnField.Lines);
        // Indexed against what was sent, in the same order — the form holds lines left
        // blank too, so a line ViewModel's index is not where its error was raised.
        var sent = Sent();
        // A line that was not sent gets null, which clears errors shown on it earlier.
        foreach (var line in Lines)
        {
            var index = sent.IndexOf(line);
            line.ShowErrors(index >= 0 && errors.Lines.TryGetValue(index, out var fields) ? fields : null);
        }
        // Focus moves to the lowest failing sent line only when there are no form-level errors;
        // errors at sent indexes 2 and 0 focus sent[0].
        if (errors.Lines.Count > 0 && errors.Fields.Count == 0)
            FocusLineRequested?.Invoke(sent[errors.Lines.Keys.Min()]);
    }
}
