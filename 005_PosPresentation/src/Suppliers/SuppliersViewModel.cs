/*
 * Drives the suppliers module: a supplier list with search and filter chips, plus goods received,
 * returns and money owed pages whose view models exist only when their services are passed in.
 * Each form, editor or details screen sits in its own property, and while any of them is set,
 * HasOpenDialog blocks page switches and new overlays. Each overlay's Closed event clears its
 * property and reloads the list it affects, often with the saved row's id so that row is selected
 * again. Licence changes and reloads re-raise the read-only flags and command states. Scanner
 * input goes to whichever editor is in front.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pos.Core.Catalog;
using Pos.Core.Licensing;
using Pos.Core.Settings;
using Pos.Core.Suppliers;
using Pos.Presentation.Products;
using Pos.Presentation.Shell;

namespace Pos.Presentation.Suppliers;

/// <summary>
/// Suppliers — the list and its search, plus the goods received, returns and
/// money owed pages, with the forms that open over the page. Add, edit, receive,
/// return and pay are turned off while the directory or licence is read-only.
/// </summary>
public sealed partial class SuppliersViewModel : ObservableObject, IModule, IDialogHost, IScanTarget
{
    /// <summary>
    /// Counts are formatted with the invariant culture, so 1234 always shows as "1,234" whatever
    /// the machine's regional settings.
    /// </summary>
    private static readonly CultureInfo Display = CultureInfo.InvariantCulture;

    /// <summary>
    /// The supplier directory is the only required service; it feeds the list and decides whether
    /// suppliers can be added or edited.
    /// </summary>
    private readonly ISupplierDirectory _directory;
    /// <summary>
    /// The optional services below turn pages and actions on. When one is null, its page view model
    /// is null and its Can… flag is false.
    /// </summary>
    private readonly ILicenceGate? _licence;
    private readonly IGoodsReceipts? _receipts;
    private readonly IProductCatalog? _catalog;
    private readonly Pos.Core.Abstractions.IClock? _clock;
    private readonly ISupplierReturns? _returns;
    private readonly ISupplierAccounts? _accounts;

    public SuppliersViewModel(
        ISupplierDirectory directory,
        ILicenceGate? licence = null,
        IGoodsReceipts? receipts = null,
        IProductCatalog? catalog = null,
        Pos.Core.Abstractions.IClock? clock = null,
        ISupplierReturns? returns = null,
        ISupplierAccounts? accounts = null)
    {
        _accounts = accounts;
        // The money owed page is built only when supplier accounts are given.
        MoneyOwed = accounts is null ? null : new MoneyOwedViewModel(accounts);
        // Returns need the catalog to pick products from.
        _returns = catalog is null ? null : returns;
        // Because of the line above, _returns and ReturnsList are non-null only when a catalog was
        // also given, so the _catalog! uses on the returns paths never see null.
        ReturnsList = _returns is null ? null : new ReturnsListViewModel(_returns);
        _directory = directory;
        _licence = licence;
        _receipts = receipts;
        _catalog = catalog;
        _clock = clock;
        // The goods received page needs both receipts and the catalog. _receipts is still stored
        // on its own, so CanReceive depends only on the receipts service.
        Receipts = receipts is null || catalog is null
            ? null
            : new GoodsReceivedViewModel(receipts, accounts, () =>
            {
                // DateTimeOffset.DateTime keeps the clock's own offset, so 23:30 at +05:00 gives
                // that evening's date, not the UTC date. Today() below does the same.
                var now = clock?.Now ?? DateTimeOffset.Now;
                return DateOnly.FromDateTime(now.DateTime);
            });
        if (Receipts is not null)
        {
            // The header count for the receipts page comes from the receipts view model, so its
            // count changes are passed on, but only while that page is showing.
            Receipts.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(CountText) && IsReceiptsPage)
                    OnPropertyChanged(nameof(CountText));
            };
        }
        // Read-only flags and command states are refreshed whenever the licence changes.
        if (licence is not null)
            licence.Changed += (_, _) => OnLicenceChanged();
    }

    public ModuleId Id => ModuleId.Suppliers;

    public string Title => "Suppliers";

    /// <summary>The money owed page (null without supplier accounts).</summary>
    public MoneyOwedViewModel? MoneyOwed { get; }

    /// <summary>Whether the signed-in user may see money owed.</summary>
    public bool CanSeeMoney => _accounts?.CanSee == true;

    /// <summary>Money owed page is showing.</summary>
    public bool IsMoneyPage => Page == SuppliersPage.MoneyOwed;

    /// <summary>Payments can be recorded — off when read-only or without accounts.</summary>
    public bool CanPay => _accounts is not null && _accounts.WhyReadOnly is null;

    /// <summary>Why payments are read-only; shown only to those who can see money.</summary>
    public string? MoneyReadOnlyNote => CanSeeMoney ? _accounts!.WhyReadOnly : null;

    /// <summary>Payment form when open — covers the page.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Shortcuts), nameof(IsPaymentOpen), nameof(HasOpenDialog))]
    private PaymentViewModel? _payment;

    /// <summary>Is the payment form up.</summary>
    public bool IsPaymentOpen => Payment is not null;

    /// <summary>Statement when open — covers the page.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Shortcuts), nameof(IsStatementOpen), nameof(HasOpenDialog))]
    private StatementViewModel? _statementView;

    /// <summary>Is the statement up.</summary>
    public bool IsStatementOpen => StatementView is not null;

    /// <summary>
    /// Falls back to the selected money owed row. HasOpenDialog is not checked here, only whether a
    /// payment form is already open, so a payment can open over a statement.
    /// </summary>
    [RelayCommand]
    private void RecordPayment(AccountRow? row)
    {
        row ??= MoneyOwed?.SelectedRow;
        if (row is not null && CanPay && Payment is null) OpenPayment(row.Account);
    }

    /// <summary>Statement of one supplier; a payment can be started from it.</summary>
    [RelayCommand]
    private async Task OpenStatementAsync(AccountRow? row)
    {
        // Any open overlay blocks the statement, and nothing happens without accounts.
        row ??= MoneyOwed?.SelectedRow;
        if (row is null || _accounts is null || HasOpenDialog) return;
        var statement = new StatementViewModel(_accounts, row.Account);
        // When the statement reports a change, the money owed list reloads with that supplier's id
        // and the header count is raised again.
        statement.Closed += async changed =>
        {
            StatementView = null;
            if (changed && MoneyOwed is not null) { await MoneyOwed.ReloadAsync(row.SupplierId); OnPropertyChanged(nameof(CountText)); }
        };
        // A payment started from the statement opens on top of it, once, and only while payments
        // are allowed.
        statement.PaymentRequested += account => { if (CanPay && Payment is null) OpenPayment(account); };
        // The statement loads before it is assigned, so the overlay appears already filled.
        await statement.LoadAsync();
        StatementView = statement;
    }

    /// <summary>
    /// Callers check CanPay first, which makes _accounts non-null here.
    /// </summary>
    private void OpenPayment(SupplierAccount account)
    {
        var form = new PaymentViewModel(_accounts!, account);
        form.Closed += async saved =>
        {
            Payment = null;
            if (saved)
            {
                // Without a money owed page the await falls back to a completed task instead of
                // awaiting null.
                await (MoneyOwed?.ReloadAsync(account.SupplierId) ?? Task.CompletedTask);
                OnPropertyChanged(nameof(CountText));
                // A statement open behind the payment form reloads too.
                if (StatementView is not null) await StatementView.LoadAsync();
            }
        };
        Payment = form;
    }

    // --- Returns to suppliers -------------------------------------------

    /// <summary>The returns list (null without returns).</summary>
    public ReturnsListViewModel? ReturnsList { get; }

    /// <summary>Does the host have returns.</summary>
    public bool HasReturns => ReturnsList is not null;

    /// <summary>Returns page is showing.</summary>
    public bool IsReturnsPage => Page == SuppliersPage.Returns;

    /// <summary>Return editor when open — covers the page.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Shortcuts), nameof(IsReturnEditorOpen), nameof(HasOpenDialog))]
    private ReturnEditorViewModel? _returnEditor;

    /// <summary>Return details when open — covers the page.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Shortcuts), nameof(IsReturnDetailsOpen), nameof(HasOpenDialog))]
    private ReturnDetailsViewModel? _returnDetails;

    /// <summary>Is the return editor up.</summary>
    public bool IsReturnEditorOpen => ReturnEditor is not null;

    /// <summary>Are the return details up.</summary>
    public bool IsReturnDetailsOpen => ReturnDetails is not null;

    /// <summary>Returns can be made — off when read-only or without returns.</summary>
    public bool CanReturn => _returns is not null && _returns.WhyReadOnly is null;

    /// <summary>
    /// Can-execute follows CanReturn and is refreshed in OnLicenceChanged.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanReturn))]
    private Task NewReturnAsync() => StartReturnAsync(() => ReturnEditorViewModel.StartAsync(_returns!, _catalog));

    /// <summary>Return started from an expiry row.</summary>
    public Task StartReturnFromExpiryAsync(Pos.Core.Inventory.ExpiryRow row) =>
        StartReturnAsync(() => ReturnEditorViewModel.FromExpiryAsync(_returns!, _catalog!, row));

    /// <summary>Return started from a posted receipt, prefilled from its lines.</summary>
    public async Task StartReturnFromReceiptAsync(long receiptId, string receiptNo)
    {
        // Unlike StartReturnAsync, the page switches to Returns only after the prefilled editor
        // has been made; a null result leaves the page as it was.
        if (!CanReturn || HasOpenDialog) return;
        var made = await ReturnEditorViewModel.FromReceiptAsync(_returns!, _catalog!, receiptId, receiptNo);
        if (made is null) return;
        Page = SuppliersPage.Returns;
        made.Closed += OnReturnEditorClosed;
        ReturnEditor = made;
    }

    /// <summary>
    /// Shared by the new-return and expiry paths. The page switches before the editor is awaited,
    /// so the returns list is behind it when it opens.
    /// </summary>
    private async Task StartReturnAsync(Func<Task<ReturnEditorViewModel>> open)
    {
        if (!CanReturn || HasOpenDialog) return;
        Page = SuppliersPage.Returns;
        var made = await open();
        made.Closed += OnReturnEditorClosed;
        ReturnEditor = made;
    }

    [RelayCommand]
    private async Task OpenReturnAsync(ReturnRow? row)
    {
        // Null falls back to the selected returns row. GetAsync runs only after the other guards
        // pass, because the || short-circuits, and a return that no longer exists opens nothing.
        row ??= ReturnsList?.SelectedRow;
        ReturnDetail? detail = null;
        if (row is null || _returns is null || HasOpenDialog
            || (detail = await _returns.GetAsync(row.Id)) is null) return;

        // Drafts go back to the editor; when returns are read-only, opening a draft does nothing
        // at all.
        if (detail.Return.Status == SupplierReturnStatus.Draft)
        {
            // A draft reopens in the editor, if changes are still allowed.
            if (CanReturn)
            {
                var ed = await ReturnEditorViewModel.OpenDraftAsync(_returns, _catalog!, detail);
                ed.Closed += OnReturnEditorClosed;
                ReturnEditor = ed;
            }
            return;
        }

        var screen = new ReturnDetailsViewModel(_returns, detail);
        screen.Closed += async changed =>
        {
            ReturnDetails = null;
            // The returns list reloads with this return's id only when the details report a
            // change.
            if (changed && ReturnsList is not null) { await ReturnsList.ReloadAsync(row.Id); OnPropertyChanged(nameof(CountText)); }
        };
        // Replacement goods for a return are received in the goods received editor.
        screen.ReplacementRequested += async ret =>
        {
            // The details close before the receipt editor opens, so HasOpenDialog does not block
            // it. When receiving is not allowed, the details close and nothing opens.
            ReturnDetails = null;
            if (_receipts is not null && CanReceive)
            {
                var grn = await ReceiveGoodsViewModel.ReplacementAsync(_receipts, _catalog!, Today(), ret);
                grn.Closed += async saved =>
                {
                    // On close the receipts list reloads as usual, then the returns list reloads
                    // on this return, and the page goes back to Returns.
                    OnEditorClosed(saved);
                    if (ReturnsList is not null) await ReturnsList.ReloadAsync(ret.Return.Id);
                    Page = SuppliersPage.Returns;
                };
                Editor = grn;
            }
        };
        ReturnDetails = screen;
    }

    /// <summary>
    /// Handles every return editor's Closed event. It clears the editor, then reloads the list
    /// selecting the saved return, or keeping the current selection when nothing was saved.
    /// </summary>
    private async void OnReturnEditorClosed(SupplierReturn? saved)
    {
        ReturnEditor = null;
        if (ReturnsList is not null) { await ReturnsList.ReloadAsync(saved?.Id); OnPropertyChanged(nameof(CountText)); }
        if (saved is null) return;

        // When printing the saved return failed, open it and say so.
        if (_returns?.LastPrintProblem is { } printProblem
            && ReturnsList?.SelectedRow is { } justSaved)
        {
            await OpenReturnAsync(justSaved);
            if (ReturnDetails is not null) ReturnDetails.PrintProblem = printProblem;
        }
    }

    // --- Goods received --------------------------------------------------

    /// <summary>The goods received list (null without receipts).</summary>
    public GoodsReceivedViewModel? Receipts { get; }

    /// <summary>Does the host have goods received.</summary>
    public bool HasReceipts => Receipts is not null;

    /// <summary>Goods received page is showing.</summary>
    public bool IsReceiptsPage => Page == SuppliersPage.Receipts;

    /// <summary>Supplier list page is showing.</summary>
    public bool IsSuppliersPage => Page == SuppliersPage.Suppliers;

    /// <summary>Which page is showing.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsReceiptsPage), nameof(IsReturnsPage), nameof(IsSuppliersPage), nameof(IsMoneyPage), nameof(Shortcuts), nameof(CountText))]
    private SuppliersPage _page;

    /// <summary>Goods received editor when open — covers the page.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Shortcuts), nameof(IsEditorOpen), nameof(HasOpenDialog))]
    private ReceiveGoodsViewModel? _editor;

    // --- Supplier form opened over an editor ---------------------------

    /// <summary>Supplier form opened from an editor — covers the page until closed.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsNestedFormOpen), nameof(HasOpenDialog))]
    private SupplierFormViewModel? _nestedForm;

    /// <summary>Is the supplier form opened from an editor up.</summary>
    public bool IsNestedFormOpen => NestedForm is not null;

    // Services for adding a product from a receipt; set by EnableAddProduct.
    private Pos.Core.Settings.IBusinessProfileStore? _businessProfiles;
    /// <summary>
    /// Null until EnableAddProduct is called; AddProductOnTopAsync then falls back to the catalog
    /// when it also implements these interfaces.
    /// </summary>
    private Pos.Core.Catalog.ICategoryAdmin? _categoryAdmin;
    private Pos.Core.Catalog.IRackAdmin? _rackAdmin;

    /// <summary>Product form opened from a receipt — covers the page until closed.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsNestedProductOpen), nameof(HasOpenDialog))]
    private ProductFormViewModel? _nestedProduct;

    /// <summary>Receipt details when open — covers the page.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Shortcuts), nameof(IsDetailsOpen), nameof(HasOpenDialog))]
    private ReceiptDetailsViewModel? _details;

    /// <summary>Is the goods received editor up.</summary>
    public bool IsEditorOpen => Editor is not null;

    /// <summary>Are the receipt details up.</summary>
    public bool IsDetailsOpen => Details is not null;

    /// <summary>Goods can be received — off when read-only or without receipts.</summary>
    public bool CanReceive => _receipts is not null && _receipts.WhyReadOnly is null;

    /// <summary>Is the supplier form up.</summary>
    public bool IsFormOpen => Form is not null;

    /// <summary>Any form, editor or details covering the page.</summary>
    public bool HasOpenDialog =>
        IsFormOpen || IsEditorOpen || IsDetailsOpen || IsReturnEditorOpen || IsReturnDetailsOpen
        || IsPaymentOpen || IsStatementOpen || IsNestedFormOpen || IsNestedProductOpen;

    /// <summary>Receive goods from no particular supplier.</summary>
    [RelayCommand(CanExecute = nameof(CanReceive))]
    private Task ReceiveGoodsAsync() => StartReceivingAsync(supplierId: null);

    /// <summary>Receive goods from the given supplier; inactive suppliers are skipped.</summary>
    [RelayCommand]
    private Task ReceiveFromAsync(SupplierListItem? row) =>
        row is not { IsActive: true } ? Task.CompletedTask : StartReceivingAsync(row.Id);

    /// <summary>Why suppliers can't be changed, or null.</summary>
    public string? ReadOnlyNote => _directory.WhyReadOnly;

    /// <summary>Add and edit are allowed — the reason otherwise is in the tooltip.</summary>
    public bool CanChange => ReadOnlyNote is null;

    /// <summary>Count shown in the header for the page that is showing.</summary>
    public string CountText
    {
        // Each page's own count is used only when that page's view model exists; otherwise the
        // supplier count shows. It counts all loaded suppliers, not the filtered rows: 1 gives "1
        // supplier" and 1234 gives "1,234 suppliers".
        get
        {
            if (IsReceiptsPage && Receipts is not null) return Receipts.CountText;
            if (IsReturnsPage && ReturnsList is not null) return ReturnsList.CountText;
            if (IsMoneyPage && MoneyOwed is not null) return MoneyOwed.CountText;
            var total = _all.Count;
            return $"{total.ToString("N0", Display)} {(total == 1 ? "supplier" : "suppliers")}";
        }
    }

    /// <summary>Footer line: how many rows are shown and how they're sorted.</summary>
    public string FooterText
    {
        // A search takes priority over the filter wording. For example, a search of " acme " with
        // two rows gives: 2 suppliers match "acme" · sorted by name. The sort label is fixed text.
        get
        {
            var shown = Rows.Count.ToString("N0", Display);
            var noun = Rows.Count == 1 ? "supplier" : "suppliers";
            var sortedBy = " · sorted by name";
            if (!string.IsNullOrWhiteSpace(SearchText))
                return $"{shown} {(Rows.Count == 1 ? "supplier matches" : "suppliers match")} " +
                       $"\"{SearchText.Trim()}\"{sortedBy}";
            return Filter switch
            {
                SupplierFilter.Active => $"{shown} active {noun}{sortedBy}",
                SupplierFilter.Inactive => $"{shown} inactive {noun}{sortedBy}",
                _ => $"Showing all {shown} {noun}{sortedBy}",
            };
        }
    }

    /// <summary>No rows, not loading and no load error — the empty state shows.</summary>
    public bool IsEmpty => Rows.Count == 0 && !IsLoading && LoadError is null;

    /// <summary>Empty state text for no suppliers at all, or none matching.</summary>
    public string EmptyText
    {
        get
        {
            // With suppliers loaded and no search, rows can be empty only under Active or
            // Inactive, so the fallback wording covers the Active filter.
            if (_all.Count == 0)
                return CanChange ? "No suppliers yet. Add the first one." : "No suppliers yet.";
            return string.IsNullOrWhiteSpace(SearchText)
                ? Filter == SupplierFilter.Inactive
                    ? "No inactive suppliers."
                    : "No active suppliers. Choose All to see the inactive ones."
                : "No suppliers match. Check the spelling or choose All.";
        }
    }

    /// <summary>Reload everything when the module is shown.</summary>
    public async Task ActivateAsync()
    {
        // The supplier list reloads first, then receipts and returns, and then the money
        // permissions are raised again, since the signed-in user may have changed.
        await ReloadAsync();
        if (Receipts is not null) { await Receipts.ReloadAsync(); OnPropertyChanged(nameof(CountText)); }
        if (ReturnsList is not null) { await ReturnsList.ReloadAsync(); OnPropertyChanged(nameof(CountText)); }
        OnPropertyChanged(nameof(CanSeeMoney));
        OnPropertyChanged(nameof(CanPay));
        OnPropertyChanged(nameof(MoneyReadOnlyNote));
        // A user who can no longer see money loses any open payment or statement and is moved off
        // the money page before anything is reloaded.
        if (!CanSeeMoney)
        {
            Payment = null;
            StatementView = null;
            if (IsMoneyPage) Page = SuppliersPage.Suppliers;
        }
        if (MoneyOwed is not null && CanSeeMoney) { await MoneyOwed.ReloadAsync(); OnPropertyChanged(nameof(CountText)); }
    }

    /// <summary>Switch page; not while something covers the page.</summary>
    [RelayCommand]
    private void ShowPage(SuppliersPage page)
    {
        // A page switch is ignored while anything covers the page.
        if (!HasOpenDialog) Page = page;
    }

    /// <summary>Open the goods received editor, optionally for one supplier.</summary>
    public async Task StartReceivingAsync(int? supplierId)
    {
        // CanReceive makes _receipts non-null. The catalog may be null here and is passed through
        // as it is.
        if (!CanReceive || HasOpenDialog) return;
        Page = SuppliersPage.Receipts;
        // The page switches before the editor is awaited, so the receipts list is behind the
        // editor.
        var editor = await ReceiveGoodsViewModel.StartAsync(_receipts!, _catalog, Today(), supplierId);
        editor.Closed += OnEditorClosed;
        Editor = editor;
    }

    /// <summary>Open a receipt — drafts reopen in the editor, others in details.</summary>
    [RelayCommand]
    private async Task OpenReceiptAsync(ReceiptRow? row)
    {
        // Same pattern as OpenReturnAsync: fall back to the selected row, fetch only once the
        // guards pass, and open nothing for a missing receipt.
        row ??= Receipts?.SelectedRow;
        ReceiptDetail? detail = null;
        if (row is null || _receipts is null || HasOpenDialog
            || (detail = await _receipts.GetAsync(row.Id)) is null) return;

        if (detail.Receipt.Status == ReceiptStatus.Draft)
        {
            if (!CanReceive) return;
            var editor = await ReceiveGoodsViewModel.OpenDraftAsync(_receipts, _catalog!, detail, Today());
            editor.Closed += OnEditorClosed;
            Editor = editor;
            return;
        }

        // Returning items is offered only for posted receipts while returns are allowed.
        var screen = new ReceiptDetailsViewModel(_receipts, detail)
        {
            CanReturnItems = CanReturn && detail.Receipt.Status == ReceiptStatus.Posted,
        };
        screen.ReturnItemsRequested += async (receiptId, receiptNo) =>
        {
            Details = null;
            // The receipt's own number is used, and the number carried by the event only when that
            // is null.
            await StartReturnFromReceiptAsync(receiptId, detail.Receipt.ReceiptNo ?? receiptNo);
        };
        screen.Closed += async changed =>
        {
            Details = null;
            // The receipts list reloads only when the details report a change.
            if (changed && Receipts is not null) await Receipts.ReloadAsync(row.Id);
        };
        Details = screen;
    }

    /// <summary>Scanner input goes to the form or editor in front.</summary>
    public void OnScanned(string code)
    {
        // The supplier form takes no scans.
        if (NestedForm is not null) return;
        // The nested product form comes first, since it covers the receipt editor. Otherwise the
        // code goes to whichever editor is open, and with neither open the scan is dropped.
        if (NestedProduct is { } nested) { nested.OnScanned(code); return; }
        Editor?.OnScanned(code);
        ReturnEditor?.OnScanned(code);
    }

    /// <summary>Enable adding a product from a receipt.</summary>
    public void EnableAddProduct(
        IBusinessProfileStore businessProfiles,
        ICategoryAdmin categoryAdmin,
        IRackAdmin rackAdmin)
    {
        // Without this call, products added from a receipt skip the business profile options.
        _businessProfiles = businessProfiles;
        _categoryAdmin = categoryAdmin;
        _rackAdmin = rackAdmin;
    }

    /// <summary>Goods received editor closed — reload the list and select what was saved.</summary>
    private async void OnEditorClosed(GoodsReceipt? saved)
    {
        // Handles every receipt editor's Closed event, including replacements started from a
        // return. A cancelled editor gives null, so the current selection is kept.
        Editor = null;
        if (Receipts is not null)
        {
            await Receipts.ReloadAsync(saved?.Id);
            OnPropertyChanged(nameof(CountText));
        }
    }

    // --- Add product from a receipt --------------------------------------

    /// <summary>Is the product form opened from a receipt up.</summary>
    public bool IsNestedProductOpen => NestedProduct is not null;

    /// <summary>Open a new supplier form over an editor; gives the new id, or null.</summary>
    public Task<int?> AddSupplierOnTopAsync()
    {
        // Returns null at once when a nested form is already up or suppliers are read-only.
        // Otherwise the task completes only when the form closes, with the new id or null on
        // cancel.
        if (NestedForm is not null || !CanChange) return Task.FromResult<int?>(null);

        var done = new TaskCompletionSource<int?>();
        var form = SupplierFormViewModel.ForAdd(_directory, _accounts);
        form.Closed += async saved =>
        {
            NestedForm = null;
            // The result is set before the supplier list reloads, so the waiting editor gets the
            // new id without waiting for the reload.
            done.TrySetResult(saved?.Id);
            if (saved is not null) await ReloadAsync(saved.Id);
        };
        NestedForm = form;
        return done.Task;
    }

    /// <summary>Open a new product form over the receipt editor; gives the new id, or null.</summary>
    public async Task<int?> AddProductOnTopAsync(string name, string barcode)
    {
        // Only one nested product form at a time, and none without a catalog.
        if (NestedProduct is not null || _catalog is null) return null;

        // Without a business profile store, both profile options below are off.
        var profile = _businessProfiles is null ? null : await _businessProfiles.GetAsync();
        var ed = await ProductFormViewModel.ForAddAsync(
            _catalog,
            packsAllowed: profile?.IsOn("pack_sizes") == true,
            genericAllowed: profile?.IsOn("generic_rack") == true,
            categoryAdmin: _categoryAdmin ?? _catalog as ICategoryAdmin,
            rackAdmin: _rackAdmin ?? _catalog as IRackAdmin);

        // Prefill what the editor already knows.
        if (!string.IsNullOrWhiteSpace(barcode)) ed.UseScannedBarcode(barcode);
        // The name is set after the barcode is applied, so a given name is what the form keeps.
        if (!string.IsNullOrWhiteSpace(name)) ed.Name = name;
        // The caller awaits until the product form closes; it gets the new product's id, or null
        // when the form is cancelled.
        var done = new TaskCompletionSource<int?>();
        ed.Closed += saved =>
        {
            NestedProduct = null;
            done.TrySetResult(saved?.Id);
        };
        NestedProduct = ed;
        return await done.Task;
    }

    /// <summary>Today's date from the clock, in the shop's local time.</summary>
    private DateOnly Today()
    {
        var now = _clock?.Now ?? DateTimeOffset.Now;
        return DateOnly.FromDateTime(now.DateTime);
    }

    /// <summary>Reload the list, optionally selecting a row after. A load failure shows as an error, not an empty list.</summary>
    public async Task ReloadAsync(int? select = null)
    {
        // On failure the previous _all and Rows stay as they were, and only LoadError is set, so
        // an error never shows up as an empty list.
        IsLoading = true;
        LoadError = null;
        try
        {
            _all = await _directory.ListAsync();
            OnPropertyChanged(nameof(CountText));
            // Without an explicit id, the row selected before the reload is kept, provided it
            // still passes the filter.
            ApplyFilter(select ?? SelectedRow?.Id);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            LoadError = "Suppliers couldn't be loaded. Check the connection to the store database.";
        }
        finally
        {
            IsLoading = false;
            OnPropertyChanged(nameof(IsEmpty));
            // The licence may have changed during the load, so the read-only flags and command
            // states are raised again.
            OnLicenceChanged(); // the licence may have changed while loading
        }
    }

    /// <summary>Change the filter; the search still applies.</summary>
    [RelayCommand]
    private void ChooseFilter(SupplierFilter filter) => Filter = filter;

    private void ApplyFilter(int? keepSelected)
    {
        // Chip counts come from the full list: the Active chip gets the number of active
        // suppliers, Inactive gets the rest, and All gets the total.
        var active = _all.Count(s => s.IsActive);
        Chips =
        [
            new SupplierFilterChip(SupplierFilter.Active, "Active", active),
            new SupplierFilterChip(SupplierFilter.Inactive, "Inactive", _all.Count - active),
            new SupplierFilterChip(SupplierFilter.All, "All", _all.Count),
        ];
        IEnumerable<SupplierListItem> matching = Filter switch
        {
            SupplierFilter.Active => _all.Where(s => s.IsActive),
            SupplierFilter.Inactive => _all.Where(s => !s.IsActive),
            _ => _all,
        };

        // An empty or all-space search skips text matching, leaving only the filter.
        var term = SearchText.Trim();
        if (term.Length > 0)
        {
            // The mobile is matched on digits alone and only when the term has at least 3 of them.
            // For example, "98-765" gives 98765, which matches a mobile of "+1 98765 43210"
            // because its digits 19876543210 contain it. Any letters in the term are dropped for
            // this test.
            var digits = new string(term.Where(char.IsAsciiDigit).ToArray());
            matching = matching.Where(s =>
                s.Name.Contains(term, StringComparison.CurrentCultureIgnoreCase)
                || s.Code.Contains(term, StringComparison.OrdinalIgnoreCase)
                || (s.ContactPerson?.Contains(term, StringComparison.CurrentCultureIgnoreCase) ?? false)
                || (s.City?.Contains(term, StringComparison.CurrentCultureIgnoreCase) ?? false)
                || (digits.Length >= 3
                    && s.Mobile is not null
                    && new string(s.Mobile.Where(char.IsAsciiDigit).ToArray()).Contains(
                        digits, StringComparison.Ordinal)));
        }

        // Rows keep the order the directory returned.
        Rows = matching.ToList();
        // The selection becomes null when the kept id is no longer among the rows.
        SelectedRow = Rows.FirstOrDefault(r => r.Id == keepSelected);
        OnPropertyChanged(nameof(FooterText));
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(EmptyText));
    }

    /// <summary>
    /// The full list from the last successful load; filtering and searching never change it.
    /// </summary>
    private IReadOnlyList<SupplierListItem> _all = [];
    [ObservableProperty] private IReadOnlyList<SupplierListItem> _rows = [];
    /// <summary>
    /// Changing the selection re-evaluates Edit's can-execute, since an edit with no row argument
    /// uses the selection.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(EditCommand))] private SupplierListItem? _selectedRow;
    [ObservableProperty] private string _searchText = string.Empty;
    [ObservableProperty] private IReadOnlyList<SupplierFilterChip> _chips = [];

    /// <summary>List filter — applies even without a search.</summary>
    [ObservableProperty] private SupplierFilter _filter;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(Shortcuts), nameof(IsFormOpen), nameof(HasOpenDialog))]
    private SupplierFormViewModel? _form;
    [ObservableProperty] private string? _loadError;
    [ObservableProperty] private bool _isLoading;

    /// <summary>
    /// Re-evaluated through AddCommand in OnLicenceChanged.
    /// </summary>
    private bool CanAdd() => CanChange;

    /// <summary>Open the form for a new supplier.</summary>
    [RelayCommand(CanExecute = nameof(CanAdd))]
    private void Add()
    {
        if (Form is null && CanChange) Form = SupplierFormViewModel.ForAdd(_directory, _accounts);
    }

    /// <summary>Edit needs a row — the given one or the selected one — and changes allowed.</summary>
    private bool CanEdit(SupplierListItem? row) => (row ?? SelectedRow) is not null && CanChange;

    /// <summary>Open the form for the given or selected supplier; reload if it has gone.</summary>
    [RelayCommand(CanExecute = nameof(CanEdit))]
    private async Task EditAsync(SupplierListItem? row)
    {
        // The given row wins over the selection and becomes the selection. Edit is ignored while a
        // form is open or while suppliers are read-only.
        var target = row ?? SelectedRow;
        if (target is null || Form is not null || !CanChange) return;
        SelectedRow = target;
        Form = await SupplierFormViewModel.ForEditAsync(_directory, target.Id, _accounts);
        // A null form means the supplier could not be opened for editing, so the list reloads to
        // match the directory.
        if (Form is null) await ReloadAsync();
    }

    /// <summary>Supplier form closed — show what was saved.</summary>
    private async void OnFormClosed(Supplier? saved)
    {
        // Hooked up in OnFormChanged, so this handles both add and edit forms. A cancelled form
        // gives null and only closes.
        Form = null;
        if (saved is not null)
        {
            // Clear the search and widen the filter so the saved row shows.
            SearchText = string.Empty;
            // For example, saving an inactive supplier while the Active filter is on switches to
            // All. Each change here already re-filters once before the reload selects the saved
            // row.
            if (!saved.IsActive && Filter == SupplierFilter.Active)
                Filter = SupplierFilter.All;
            else if (saved.IsActive && Filter == SupplierFilter.Inactive)
                Filter = SupplierFilter.All;
            await ReloadAsync(saved.Id);
            // A saved supplier can change the money owed list too.
            if (MoneyOwed is not null && CanSeeMoney) await MoneyOwed.ReloadAsync();
        }
    }

    /// <summary>
    /// Called on licence events and after every reload. It raises each read-only flag and refreshes
    /// the commands whose can-execute depends on them.
    /// </summary>
    private void OnLicenceChanged()
    {
        OnPropertyChanged(nameof(ReadOnlyNote));
        OnPropertyChanged(nameof(CanChange));
        OnPropertyChanged(nameof(EmptyText));
        OnPropertyChanged(nameof(CanReceive));
        OnPropertyChanged(nameof(CanReturn));
        OnPropertyChanged(nameof(CanPay));
        NewReturnCommand.NotifyCanExecuteChanged();
        AddCommand.NotifyCanExecuteChanged();
        EditCommand.NotifyCanExecuteChanged();
        ReceiveGoodsCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Adding a supplier from the editor is decided when the editor is assigned, using CanChange at
    /// that moment.
    /// </summary>
    partial void OnReturnEditorChanged(ReturnEditorViewModel? value)
    {
        if (value is not null)
            // A new supplier can be added from the editor only while changes are allowed.
            value.AddSupplierOnTop = CanChange ? AddSupplierOnTopAsync : null;
    }

    partial void OnEditorChanged(ReceiveGoodsViewModel? value)
    {
        if (value is not null)
        {
            // A new supplier can be added from the editor only while changes are allowed.
            value.AddSupplierOnTop = CanChange ? AddSupplierOnTopAsync : null;
            // Adding a product is always offered; AddProductOnTopAsync itself returns null without
            // a catalog.
            value.AddProductOnTop = AddProductOnTopAsync;
        }
    }

    /// <summary>
    /// Both changes re-filter the loaded list without reloading it, and keep the current selection
    /// when it still matches.
    /// </summary>
    partial void OnSearchTextChanged(string value) => ApplyFilter(SelectedRow?.Id);
    partial void OnFilterChanged(SupplierFilter value) => ApplyFilter(SelectedRow?.Id);

    /// <summary>
    /// Moving the Closed handler with the property means each form assigned to Form is hooked
    /// exactly once, and the replaced form is unhooked.
    /// </summary>
    partial void OnFormChanged(SupplierFormViewModel? oldValue, SupplierFormViewModel? newValue)
    {
        if (oldValue is not null) oldValue.Closed -= OnFormClosed;
        if (newValue is not null) newValue.Closed += OnFormClosed;
    }
}
