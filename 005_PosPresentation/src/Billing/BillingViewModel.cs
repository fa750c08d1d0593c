/*
 * Runs the till's billing screen. A Bill model holds the lines, and Lines mirrors them as row view
 * models. Every change goes through OnBillChanged or OnPayChanged, so totals, change, tiles and
 * the transaction flag are raised again together. Scans, tile clicks and lookups all end in
 * AddProduct, and payment combines the cash box, the non-cash Payments rows and an optional
 * exchange credit. ReloadAsync runs on activation and applies preferences, then the business
 * profile, then expiry, then products, chips and the next bill number. CompleteAsync checks the
 * bill locally, sends a SaleDraft to IBilling and on success clears the bill and reloads.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pos.Core.Abstractions;
using Pos.Core.Billing;
using Pos.Core.Catalog;
using Pos.Core.Inventory;
using Pos.Core.Licensing;
using Pos.Core.Sales;
using Pos.Core.Settings;
using Pos.Core.Suppliers;
using Pos.Presentation.Products;
using Pos.Presentation.Sales;
using Pos.Presentation.Shell;
using Pos.Presentation.Updates;

namespace Pos.Presentation.Billing;

public sealed partial class BillingViewModel
    : ObservableObject, IModule, IScanTarget, IDialogHost, ITransactionState
{
    /// <summary>
    /// The catalog and the billing service are required; the rest may be null, and each feature
    /// that needs one checks it, or checks CanReturn, before use.
    /// </summary>
    private readonly IProductCatalog _catalog;
    private readonly IBilling _billing;
    /// <summary>
    /// When null, preferences never load and the constructor's printReceiptByDefault stays the
    /// print setting.
    /// </summary>
    private readonly IPosPreferences? _preferences;
    private readonly ILicenceGate _licence;
    /// <summary>
    /// Returns need both this and _history; CanReturn requires both, and _history is only
    /// dereferenced with ! behind that check.
    /// </summary>
    private readonly IReturns? _returns;
    private readonly ISalesHistory? _history;
    /// <summary>
    /// When null, the private SystemTimeClock, reading local machine time, is created where a clock
    /// is needed.
    /// </summary>
    private readonly IClock? _clock;
    private readonly IScanFeedback? _scanFeedback;
    private readonly IBusinessProfileStore? _businessProfiles;
    /// <summary>
    /// Only read when the business profile has turned the expiry warning on.
    /// </summary>
    private readonly IExpiry? _expiry;

    /// <param name="printReceiptByDefault">
    /// The "Print a receipt" setting when the preferences
    /// store is unreachable — the demo shell passes it in; with preferences it's
    /// just the starting value until the saved one loads.
    /// </param>
    public BillingViewModel(
        IProductCatalog catalog,
        IBilling billing,
        bool printReceiptByDefault = true,
        IPosPreferences? preferences = null,
        ILicenceGate? licence = null,
        IReturns? returns = null,
        ISalesHistory? history = null,
        IClock? clock = null,
        IScanFeedback? scanFeedback = null,
        IBusinessProfileStore? businessProfiles = null,
        IExpiry? expiry = null)
    {
        _expiry = expiry;
        _businessProfiles = businessProfiles;
        _scanFeedback = scanFeedback;
        _returns = returns;
        _history = history;
        _clock = clock;
        _catalog = catalog;
        _billing = billing;
        _preferences = preferences;
        // A missing gate becomes the open instance, so _licence is never null after this line.
        _licence = licence ?? OpenLicenceGate.Instance;
        // A licence change can remove the discounts feature or write access, so the discount rule
        // is applied again and the return key and shortcut list are re-evaluated.
        _licence.Changed += (_, _) =>
        {
            ApplyDiscountRule();
            OnPropertyChanged(nameof(CanReturn));
            OnPropertyChanged(nameof(Shortcuts));
        };
        // Writes the backing field directly, so no change notification fires during construction.
        _printReceipt = printReceiptByDefault;
        PrintReceiptByDefault = printReceiptByDefault;
    }

    /// <summary>Tile counts for the wide and compact grids, and how many categories get a chip.</summary>
    public const int WideTiles = 15, CompactTiles = 12, ChipCategories = 3;
    /// <summary>
    /// Set from the profile's pack_sizes switch and handed to the add-product form.
    /// </summary>
    [ObservableProperty]
    private bool _showPackQuantities;

    /// <summary>
    /// Set from the generic_rack switch; ApplyBusinessProfile also pushes it to every row's
    /// ShowRack.
    /// </summary>
    [ObservableProperty]
    private bool _showGenericAndRack;

    /// <summary>
    /// Set by every successful add: a warning when the added product has expired stock, otherwise
    /// null; StartNextBill clears it.
    /// </summary>
    [ObservableProperty]
    private string? _scanWarning;

    /// <summary>Show/Hide — the faster tile-grid layout preference.</summary>
    [ObservableProperty]
    private bool _showQuickPicks = true;

    /// <summary>
    /// Non-null while Find Bill is open; scans then go to it, and its change re-raises shortcuts
    /// and the transaction state.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Shortcuts), nameof(IsFindBillOpen))]
    private FindBillViewModel? _findBill;

    /// <summary>
    /// Non-null while the return-items dialog is open; scans are ignored while it is.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Shortcuts), nameof(IsReturnOpen))]
    private ReturnItemsViewModel? _returnDialog;

    /// <summary>
    /// Set only by EnableAddProduct; until then CanAddProduct stays false.
    /// </summary>
    private ISessionContext? _session;
    private ICategoryAdmin? _categoryAdmin;
    private IRackAdmin? _rackAdmin;

    /// <summary>
    /// The barcode of the last unknown scan, offered for adding; OnBillMessageChanged withdraws it
    /// once the bill message stops naming it.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowAddScanned))]
    private string? _newBarcode;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsProductFormOpen), nameof(Shortcuts))]
    private ProductFormViewModel? _productForm;

    /// <summary>
    /// The last HasActiveTransaction value reported, so TransactionStateChanged fires only when the
    /// value actually flips.
    /// </summary>
    private bool _wasActive;

    public ModuleId Id => ModuleId.Billing;
    public string Title => "Billing";

    /// <summary>
    /// The open dialog's keys win, checked in the order product form, return items, Find Bill;
    /// otherwise the billing list, with or without F4, loses its F6 row when returns aren't
    /// possible.
    /// </summary>
    public IReadOnlyList<ShortcutHint> Shortcuts =>
        ProductForm is not null ? ProductsViewModel.FormKeys
        : ReturnDialog is not null ? ReturnItemsViewModel.Keys
        : FindBill is not null ? FindBillViewModel.Keys
        : (AllowDiscount ? Keys : KeysNoDiscount).Where(k => CanReturn || k.Keys[0] != "F6").ToList();

    public bool CanReturn => _returns is not null && _history is not null && _licence.CanWrite;

    public bool IsFindBillOpen => FindBill is not null;
    public bool IsReturnOpen => ReturnDialog is not null;
    /// <summary>
    /// Scan routing, lookups, sound feedback and the return command all check this.
    /// </summary>
    public bool HasOpenDialog => IsFindBillOpen || IsReturnOpen || IsProductFormOpen;

    /// <summary>Lets the owner add a product the scan or search didn't find.</summary>
    public void EnableAddProduct(ISessionContext session, ICategoryAdmin? categoryAdmin = null, IRackAdmin? rackAdmin = null)
    {
        _session = session;
        // Without explicit admin services the catalog itself is used when it implements them;
        // otherwise the form gets null.
        _categoryAdmin = categoryAdmin ?? _catalog as ICategoryAdmin;
        _rackAdmin = rackAdmin ?? _catalog as IRackAdmin;
        OnPropertyChanged(nameof(CanAddProduct));
        OnPropertyChanged(nameof(ShowAddSearched));
    }

    public bool AddFromLookup(int productId)
    {
        // A lookup while any dialog is open adds nothing and reports false.
        if (HasOpenDialog)
            return false;

        // Only products already loaded can be added this way; an id not in the list also returns
        // false.
        var product = _products.FirstOrDefault(p => p.Id == productId);
        return product is not null && AddProduct(product);
    }

    /// <summary>
    /// Needs an owner session and licence write access, both read again on every access.
    /// </summary>
    public bool CanAddProduct => (_session?.IsOwner ?? false) && _licence.CanWrite;
    public bool ShowAddScanned => NewBarcode is not null && CanAddProduct;
    /// <summary>
    /// The add offer for a search appears only when the search matched nothing.
    /// </summary>
    public bool ShowAddSearched => IsSearching && Tiles.Count == 0 && CanAddProduct;
    public bool IsProductFormOpen => ProductForm is not null;

    [RelayCommand]
    private async Task AddNewProductAsync()
    {
        // A second press while the form is already open does nothing.
        if (!CanAddProduct || ProductForm is not null)
            return;

        var barcode = NewBarcode;
        // A pending scanned barcode takes priority: the search text becomes the new product's name
        // only when there is no barcode and a search is active. Example: search "ors sachet" with
        // no scan opens the form with that name.
        var name = barcode is null && IsSearching ? SearchText.Trim() : null;
        var form = await ProductFormViewModel.ForAddAsync(_catalog, ShowPackQuantities, ShowGenericAndRack, _categoryAdmin, _rackAdmin);
        if (barcode is not null)
            form.UseScannedBarcode(barcode);
        if (name is not null)
            form.Name = name;

        // Closed passes the saved product, or null when the form was dismissed, in which case only
        // the form is closed.
        form.Closed += async saved =>
        {
            ProductForm = null;
            if (saved is null)
                return;

            // Clearing the message and the search drops the add offer; clearing SearchText
            // rebuilds the tiles from the old list before the reload below.
            NewBarcode = null;
            BillMessage = null;
            SearchText = string.Empty;
            try
            {
                // A failed reload keeps the previous list; the new product is then not found below
                // and is not added to the bill.
                _products = await _catalog.ListAsync();
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
            }
            ApplyTiles();

            // The new product goes straight onto the bill.
            var added = _products.FirstOrDefault(p => p.Id == saved.Id);
            if (added is not null)
                AddProduct(added);
        };
        // Publishing the form makes IsProductFormOpen true and switches the shortcuts to the
        // form's keys.
        ProductForm = form;
    }

    /// <summary>
    /// The bill model; Lines holds one row per bill line, matched to it by reference to the line
    /// object.
    /// </summary>
    private readonly Bill _bill = new();
    /// <summary>
    /// The latest catalog snapshot; scans, lookups, tiles and the stock refresh read it, and it is
    /// replaced whole on each reload.
    /// </summary>
    private IReadOnlyList<ProductListItem> _products = [];
    /// <summary>
    /// Product ids from FrequentAsync in frequency order, used to rank tiles.
    /// </summary>
    private IReadOnlyList<int> _frequent = [];

    /// <summary>
    /// The effective switch, store preference and licence together, set only by ApplyDiscountRule.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Shortcuts))]
    private bool _allowDiscount = true;
    /// <summary>
    /// The store's own preference, kept apart so a licence change alone can recompute
    /// AllowDiscount.
    /// </summary>
    private bool _discountPreference = true;
    /// <summary>
    /// Clamped to 1–3 by ApplyPreferences and sent with each sale.
    /// </summary>
    public int ReceiptCopies { get; private set; } = 1;

    /// <summary>
    /// Always starts with the Frequent chip, whose null CategoryId selects the frequent view.
    /// </summary>
    [ObservableProperty]
    private IReadOnlyList<BillingChip> _chips = [new BillingChip(null, "Frequent")];

    [ObservableProperty]
    private BillingChip? _activeChip;

    [ObservableProperty]
    private string _searchText = string.Empty;

    [ObservableProperty]
    private IReadOnlyList<ProductTile> _tiles = [];

    /// <summary>
    /// Starts at WideTiles; a change rebuilds the tiles, and only the Frequent view is cut to this
    /// count.
    /// </summary>
    [ObservableProperty]
    private int _tileLimit = WideTiles;

    public ObservableCollection<BillLineViewModel> Lines { get; } = [];

    [ObservableProperty]
    private BillLineViewModel? _selectedLine;

    /// <summary>
    /// Replaced with the next number by each successful ReloadAsync.
    /// </summary>
    [ObservableProperty]
    private string _billNoText = "Bill #";

    [ObservableProperty]
    private string? _billMessage;

    /// <summary>
    /// "Bill #... saved · Change Rs ..." after a sale, or the return's own
    /// line after a refund.
    /// </summary>
    [ObservableProperty]
    private string? _lastSaleText;

    /// <summary>
    /// The bill printed fine or didn't (and that it didn't) — the sale is
    /// saved either way, so this never hides the success message above.
    /// </summary>
    [ObservableProperty]
    private string? _receiptProblem;

    /// <summary>
    /// Set only when the catalog part of ReloadAsync fails, and cleared at the start of every
    /// reload.
    /// </summary>
    [ObservableProperty]
    private string? _loadError;

    [ObservableProperty]
    private string? _discountError;

    [ObservableProperty]
    private string? _cashError;

    /// <summary>
    /// Read through BillingRules.TryReadDiscount; text that doesn't parse counts as no discount in
    /// the totals.
    /// </summary>
    [ObservableProperty]
    private string _discountText = string.Empty;

    /// <summary>
    /// The cash received as typed; an empty box can still be an accepted answer, see TryCash.
    /// </summary>
    [ObservableProperty]
    private string _cashText = string.Empty;

    /// <summary>How this bill is being paid, in the store's order. Empty means cash only.</summary>
    public ObservableCollection<PaymentModeOption> PaymentModeOptions { get; } = [];

    /// <summary>The non-cash payments on the bill. Cash never has a row — it's the till count.</summary>
    public ObservableCollection<BillPaymentViewModel> Payments { get; } = [];

    public bool HasPaymentModes => PaymentModeOptions.Count > 0;
    public bool HasPayments => Payments.Count > 0;

    /// <summary>The modes not already on the bill — the Mode picker's list.</summary>
    public IReadOnlyList<PaymentModeOption> AvailablePaymentModes =>
        [.. from option in PaymentModeOptions where Payments.All(p => p.Method != option.Method) select option];

    /// <summary>The quick-amount strip only speaks cash; once there's a card on the bill it's the wrong advice.</summary>
    public bool ShowQuickAmounts => !HasPayments;

    /// <summary>
    /// The sum of the non-cash rows' amounts, added to cash and credit when the change is worked
    /// out.
    /// </summary>
    public decimal OtherPaid => Payments.Sum(p => p.Amount);

    /// <summary>The row whose box should take the focus — a new row just added beats the still-pending due.</summary>
    public BillPaymentViewModel? FocusPayment { get; private set; }

    /// <summary>
    /// The store's payment modes. An empty bill also drops rows for modes
    /// that are no longer offered.
    /// </summary>
    private void ApplyPaymentModes(IReadOnlyList<PaymentMethod> modes)
    {
        // The options are rebuilt on every preferences load, in the order the store lists them.
        PaymentModeOptions.Clear();
        foreach (var mode in modes)
            PaymentModeOptions.Add(new PaymentModeOption(mode, PaymentModes.Name(mode)));

        // Rows are pruned only while the bill is empty; a bill in progress keeps its rows even for
        // a mode just withdrawn.
        if (_bill.IsEmpty)
        {
            // ToList takes a snapshot of the matches so rows can be removed while looping.
            foreach (var row in Payments.Where(p => !modes.Contains(p.Method)).ToList())
                Payments.Remove(row);
        }

        OnPropertyChanged(nameof(HasPaymentModes));
        // Also clears any payment and cash error, since the offered modes may have changed.
        OnPaymentsChanged();
    }

    /// <summary>A new row starts with whatever the bill still needs after cash and the other rows.</summary>
    [RelayCommand]
    private void AddPayment(PaymentModeOption? option)
    {
        // No rows on an empty bill, since there is nothing to pay.
        if (option is null || _bill.IsEmpty)
            return;

        // One row per mode: choosing a mode already on the bill only moves the focus to its row.
        var row = Payments.FirstOrDefault(p => p.Method == option.Method);
        if (row is null)
        {
            Money.TryParseRupees(CashText, out var cash);
            // With an exchange, Due replaces Total. Example: Total 450, cash typed 200, no other
            // rows gives rest 250, so the row opens with 250; when cash already covers the bill
            // the box opens empty.
            var rest = Math.Max(0m, (HasExchange ? Due : Total) - OtherPaid - cash);
            // The row is given OnPaymentsChanged as its callback.
            row = new BillPaymentViewModel(option.Method, rest > 0m ? Money.Format(rest) : string.Empty, OnPaymentsChanged);
            Payments.Add(row);
            OnPaymentsChanged();
        }

        // FocusPayment is set before the request so the view can tell which row's box to focus.
        FocusPayment = row;
        FocusRequested?.Invoke(BillingFocus.Payment);
    }

    [RelayCommand]
    private void RemovePayment(BillPaymentViewModel? row)
    {
        if (row is not null && Payments.Remove(row))
        {
            OnPaymentsChanged();
            // With the row gone the focus returns to the cash box.
            FocusRequested?.Invoke(BillingFocus.Cash);
        }
    }

    private void OnPaymentsChanged()
    {
        // Any change to the rows makes earlier payment and cash errors stale.
        PaymentError = null;
        CashError = null;
        OnPropertyChanged(nameof(HasPayments));
        OnPropertyChanged(nameof(OtherPaid));
        OnPropertyChanged(nameof(AvailablePaymentModes));
        OnPropertyChanged(nameof(ShowQuickAmounts));
        OnPayChanged();
    }

    /// <summary>
    /// The receipt box for the current bill only; StartNextBill resets it to PrintReceiptByDefault.
    /// </summary>
    [ObservableProperty]
    private bool _printReceipt;

    /// <summary>Whether a scan plays its sound — the Scan sound setting.</summary>
    public bool ScanSoundOn { get; private set; } = true;

    /// <summary>
    /// The saved preference, so "change the setting, apply, save" leaves an
    /// unsaved bill's box showing what a new bill would print.
    /// </summary>
    public bool PrintReceiptByDefault { get; private set; }

    public void ApplyPreferences(PosPreferences preferences)
    {
        // True only when the saved setting differs from the one already applied, so reloading
        // unchanged preferences never overrides a box the cashier ticked or cleared on an empty
        // bill.
        var newDefault = PrintReceiptByDefault != preferences.PrintReceiptAfterSale;
        PrintReceiptByDefault = preferences.PrintReceiptAfterSale;
        // Example: 5 copies become 3, and 0 becomes 1.
        ReceiptCopies = Math.Clamp(preferences.ReceiptCopies, StoreRules.CopiesMin, StoreRules.CopiesMax);
        _discountPreference = preferences.AllowDiscount;
        ScanSoundOn = preferences.ScanSound;
        // Applied again here because the store preference may have changed while the licence did
        // not.
        ApplyDiscountRule();
        ApplyPaymentModes(PaymentModes.Parse(preferences.PaymentModes));

        // "This bill" keeps the box it opened with; only the next bill takes the setting.
        if (newDefault && _bill.IsEmpty)
            PrintReceipt = PrintReceiptByDefault;
    }

    /// <summary>
    /// A discount needs both the store's preference and the licence.
    /// </summary>
    private void ApplyDiscountRule()
    {
        AllowDiscount = _discountPreference && _licence.Has("discounts");
        // Clearing the text runs OnDiscountTextChanged, so the totals drop the discount straight
        // away.
        if (!AllowDiscount && DiscountText.Length > 0)
            DiscountText = string.Empty;
    }

    /// <summary>
    /// Set from a failed save's message and cleared by each new attempt, each add and each exchange
    /// start.
    /// </summary>
    [ObservableProperty]
    private string? _saleError;

    [ObservableProperty]
    private string? _paymentError;

    /// <summary>
    /// An exchange's unused return credit on the bill in progress, null on a
    /// normal one — sets the Pay total and keeps a cancel from losing it.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasExchange), nameof(ExchangeText), nameof(CreditText))]
    private ExchangeCredit? _exchange;

    /// <summary>
    /// While true the Complete command can't run and scans are refused with the unknown sound.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(CompleteCommand))]
    private bool _isCompleting;

    /// <summary>
    /// Whitespace-only search text counts as not searching.
    /// </summary>
    public bool IsSearching => SearchText.Trim().Length > 0;

    /// <summary>
    /// A category chip shows its own name; the Frequent chip, or no chip at all, shows "Frequently
    /// sold".
    /// </summary>
    public string SectionTitle => !IsSearching ? (ActiveChip?.CategoryId is { } ? ActiveChip!.Name : "Frequently sold") : "Search results";

    public string SectionHint => IsSearching && Tiles.Count > 0 ? "Enter adds the first"
        : IsSearching ? "No product matches"
        : "Click a product to add it";

    public bool HasLines => Lines.Count > 0;
    public string ItemsText => _bill.Items.ToString("N0", CultureInfo.InvariantCulture) + " items";
    public string SubtotalLabel => "Subtotal (" + _bill.Items.ToString("N0", CultureInfo.InvariantCulture) + " items)";
    public string SubtotalText => Money.Format(_bill.Subtotal);

    /// <summary>
    /// Unreadable discount text yields 0, so the totals keep a usable figure while the box is
    /// mid-edit.
    /// </summary>
    public decimal Discount =>
        BillingRules.TryReadDiscount(DiscountText, out var discount) ? discount : 0m;

    /// <summary>
    /// A discount larger than the subtotal is left out of Total rather than turning it negative.
    /// Example: subtotal 500 with discount 50 gives 450; with discount 600 it stays 500.
    /// </summary>
    public decimal Total => Discount <= _bill.Subtotal ? _bill.Subtotal - Discount : _bill.Subtotal;

    /// <summary>The exchange credit on this bill — 0 on a normal one. Due is what's left to pay.</summary>
    public bool HasExchange => Exchange is not null;
    public decimal Credit => Exchange?.Amount ?? 0m;
    /// <summary>
    /// Quantities print with up to three decimals: 1 gives "1 item", 1.5 gives "1.5 items".
    /// </summary>
    public string? ExchangeText =>
        Exchange is { } credit
            ? $"Exchange · {credit.Label} ({credit.Return.Items.ToString("0.###", CultureInfo.InvariantCulture)} {(credit.Return.Items == decimal.One ? "item" : "items")})"
            : null;
    public string? CreditText => Exchange is { } credit ? "− " + Money.Format(credit.Amount) : null;
    /// <summary>
    /// Never below zero. Example: Total 450 with a credit of 100 leaves 350; a credit of 600 leaves
    /// 0.
    /// </summary>
    public decimal Due => Math.Max(0m, Total - Credit);
    /// <summary>
    /// With an exchange the Pay figure is what is left after the credit.
    /// </summary>
    public string TotalText => Money.Format(HasExchange ? Due : Total);

    /// <summary>
    /// The one path an exchange takes in (F6's Exchange on the return-items
    /// dialog): the credit onto the bill, which keeps this sale open past a
    /// cancel until its own Cancel clears it.
    /// </summary>
    public void StartExchange(ExchangeCredit credit)
    {
        // Only the credit is set; lines already on the bill stay where they are.
        Exchange = credit;

        // Whatever was on the bill belongs to the old one.
        BillMessage = null;
        LastSaleText = null;
        SaleError = null;
        CashError = null;
        OnPayChanged();
        FocusRequested?.Invoke(BillingFocus.Search);
    }

    /// <summary>
    /// Removes the credit from the bill; the lines and any payment rows stay.
    /// </summary>
    [RelayCommand]
    private void CancelExchange()
    {
        Exchange = null;
        CashError = null;
        OnPayChanged();
    }

    /// <summary>
    /// The quick amounts the cashier can take over the typed number: the
    /// exact amount first, then the suggested notes, over the part the bill
    /// still needs in cash once credit and other modes are taken off.
    /// </summary>
    public IReadOnlyList<QuickAmount> QuickAmounts
    {
        get
        {
            // An empty bill offers no quick amounts.
            if (_bill.IsEmpty)
                return [];

            Money.TryParseRupees(CashText, out var cash);
            // Only a non-empty box can match a quick amount, so an empty box highlights none even
            // when its parsed value equals one.
            var hasCash = CashText.Trim().Length > 0;
            // Example: Total 450 with a card row of 200 gives a due of 250, and the strip offers
            // Exact and the suggestions for 250.
            var due = (HasExchange ? Due : Total) - OtherPaid; // what the credit didn't take

            if (due <= 0m) // already covered — cash left over is just change
                return [];

            // The Exact entry leads the list and the suggested notes follow in QuickCash's order.
            var exact = QuickCash.Exact(due);
            return
            [
                new QuickAmount("Exact", exact, hasCash && cash == exact),
                ..QuickCash.Suggest(due).Select(
                    value => new QuickAmount(Money.Format(value), value, hasCash && cash == value))
            ];
        }
    }

    /// <summary>
    /// Whether the cash box gives a usable answer: a parsed amount, or an empty box on a bill
    /// already covered by credit or another mode.
    /// </summary>
    private bool TryCash(out decimal cash)
    {
        if (Money.TryParseRupees(CashText, out cash))
            return true;

        // Forced to 0 on failure so callers can add it in. Example: Total 300, a card row of 300
        // and an empty box gives true with 0, so the screen shows change 0 instead of waiting.
        cash = 0m;

        // A credit-only bill, or one another mode already covers, taken naked is
        // an answer, not a typo.
        return CashText.Trim().Length == 0 && ((HasExchange && Credit >= Total) || OtherPaid > 0m);
    }

    /// <summary>
    /// Waiting until the cash answer is usable and the bill has lines. Example: Total 450 with cash
    /// 500 is Change; with cash 400 it is Short.
    /// </summary>
    public ChangeState ChangeState =>
        TryCash(out var cash) && !_bill.IsEmpty
            ? (cash + OtherPaid + Credit >= Total ? ChangeState.Change : ChangeState.Short)
            : ChangeState.Waiting;

    /// <summary>
    /// A short bill with a non-cash row reads as still due, since the cash box is not the only way
    /// to pay it.
    /// </summary>
    public string ChangeLabel => ChangeState == ChangeState.Short
        ? (OtherPaid > 0m ? "Still due" : "Cash short by")
        : "Change to return";

    /// <summary>
    /// The same sum as ChangeState, shown without its sign. Example: Total 450, credit 100, cash
    /// 400 shows 50 to return; Total 450 with only cash 400 shows 50 short.
    /// </summary>
    public string ChangeText => TryCash(out var cash) && !_bill.IsEmpty
        ? Money.Format(Math.Abs(cash + OtherPaid + Credit - Total))
        : "0";

    partial void OnDiscountTextChanged(string value)
    {
        // A new discount makes any earlier discount error stale and moves every total.
        DiscountError = null;
        OnPayChanged();
    }

    partial void OnCashTextChanged(string value)
    {
        // Cash doesn't change the bill's totals, so only the cash-dependent displays are raised
        // again.
        CashError = null;
        OnPropertyChanged(nameof(TotalText));
        OnPropertyChanged(nameof(QuickAmounts));
        OnPropertyChanged(nameof(ChangeState));
        OnPropertyChanged(nameof(ChangeLabel));
        OnPropertyChanged(nameof(ChangeText));
    }

    public async Task ActivateAsync() => await ReloadAsync();

    public async Task ReloadAsync()
    {
        // Each block below catches its own failure, so a broken preferences or profile store never
        // stops the products loading.
        LoadError = null;

        if (_preferences is not null)
        {
            try
            {
                ApplyPreferences(await _preferences.GetPreferencesAsync());
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // Save/Apply on Settings is where a broken preferences store shows up.
            }
        }

        // The profile loads before expiry because ApplyBusinessProfile sets ShowExpiryWarning,
        // which the next block reads; a failed load keeps the previous switches.
        if (_businessProfiles is not null)
        {
            try
            {
                ApplyBusinessProfile(await _businessProfiles.GetAsync());
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
            }
        }

        // Expired stock is only looked up when the profile asks for the warning.
        if (_expiry is not null && ShowExpiryWarning)
        {
            try
            {
                var report = await _expiry.LoadAsync();
                // A product counts as expired only when it has an expired row with estimated stock
                // left; the set is rebuilt on each successful load.
                _expired = report.Rows.Where(r => r.State == ExpiryState.Expired && r.EstimatedQty > 0)
                    .Select(r => r.Product.Id).ToHashSet();
                // Rows already on the bill take the new flag at once.
                foreach (var row in Lines)
                    row.HasExpiredStock = _expired.Contains(row.Line.ProductId);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
            }
        }

        try
        {
            // Products, categories, the frequent list and the bill number load in sequence; a
            // failure at any step keeps what was already assigned and shows LoadError.
            _products = await _catalog.ListAsync();
            var categories = await _catalog.CategoriesAsync();
            Settings.CategoryTiles.Update(categories);
            // Always asks for WideTiles ids, whatever the current TileLimit.
            _frequent = await _billing.FrequentAsync(WideTiles);

            // Frequent comes first, then at most ChipCategories categories ordered by SortOrder
            // and then name.
            var chips = new List<BillingChip> { new(null, "Frequent") };
            chips.AddRange(categories.OrderBy(c => c.SortOrder).ThenBy(c => c.Name)
                .Take(ChipCategories)
                .Select(c => new BillingChip(c.Id, c.Name)));
            Chips = chips;
            // The chosen chip survives a reload by its category id; when that category is gone the
            // Frequent chip is chosen.
            ActiveChip = Chips.FirstOrDefault(c => c.CategoryId == ActiveChip?.CategoryId) ?? Chips[0];

            var nextNo = await _billing.PeekNextBillNoAsync();
            BillNoText = "Bill #" + nextNo;

            // Stock on lines already on the bill is refreshed before the tiles are rebuilt.
            RefreshStock();
            ApplyTiles();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            LoadError = "Billing couldn't load the products. Check the connection to the store database.";
        }
    }

    /// <summary>The scan box and the camera both land here.</summary>
    public async void OnScanned(string code)
    {
        // An open product form takes the scan into its own barcode box.
        if (ProductForm is { } open)
        {
            open.OnScanned(code);
            return;
        }

        // Find Bill takes the scan as the bill to open.
        if (FindBill is { } finding)
        {
            await finding.OpenScannedAsync(code.Trim());
            return;
        }
        if (ReturnDialog is not null) // the return has its own rows, not the bill box
            return;

        // The trimmed code is used from here on; only the product form receives it untrimmed.
        var barcode = code.Trim();

        // No new lines while the sale is being saved.
        if (IsCompleting)
        {
            // A refused scan plays the unknown sound and adds nothing.
            Feedback(added: false);
            return;
        }

        // The loaded products first — a code already known costs no round trip.
        var product = FindByBarcode(barcode);
        if (product is not null)
        {
            // Example: the code on a pack level whose Tablets is 10 adds with units 10; the
            // product's own barcode gives 0.
            Feedback(AddProduct(product, PackUnits(product, barcode)));
            return;
        }

        // Not a product: a bill's own barcode opens it as a return.
        if (CanReturn && BillNumbers.IsBillNumber(barcode))
        {
            // The bill-number check runs before the catalog reload, so a scanned bill opens its
            // return without a round trip.
            await OpenReturnForScannedBillAsync(barcode);
            return;
        }

        // A product added since this screen loaded: refresh once and look again.
        try
        {
            // One reload per miss; when it fails the second lookup runs on the old list.
            _products = await _catalog.ListAsync();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
        }
        product = FindByBarcode(barcode);
        if (product is not null)
        {
            Feedback(AddProduct(product, PackUnits(product, barcode)));
            return;
        }

        // A bill number scanned without its hyphen opens the return only when
        // such a bill exists; anything else is an unknown barcode.
        if (CanReturn && BillNumbers.WithHyphen(barcode) is { } withHyphen && await BillExistsAsync(withHyphen))
        {
            await OpenReturnForScannedBillAsync(withHyphen);
            return;
        }

        // Only owners with write access get the add offer; anyone else is sent to Products.
        if (CanAddProduct)
        {
            BillMessage = $"No product has barcode {barcode}.";
            NewBarcode = barcode;
        }
        else
            BillMessage = $"No product has barcode {barcode}. Add it in Products first.";

        Feedback(added: false);
    }

    /// <summary>The scan sound's pair.</summary>
    private void Feedback(bool added)
    {
        // No sound while a dialog is open, and none when no feedback service was given.
        if (ScanSoundOn && !HasOpenDialog)
            _scanFeedback?.Play(added ? ScanSound.Added : ScanSound.NotAdded);
    }

    /// <summary>
    /// Does any sale carry this bill number? A query failure is a no, so a
    /// dead database never turns a mistyped barcode into an empty Find Bill list.
    /// </summary>
    private async Task<bool> BillExistsAsync(string billNo)
    {
        try
        {
            // Both callers pass CanReturn first, so _history is set; only a sale whose BillNo
            // equals the number counts.
            return (await _history!.ListAsync(SalesRange.All, null, billNo)).Any(s => s.BillNo == billNo);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return false;
        }
    }

    /// <summary>
    /// Only the products already loaded; the caller refreshes on a miss.
    /// </summary>
    private ProductListItem? FindByBarcode(string barcode) =>
        _products.FirstOrDefault(p => p.HasBarcode(barcode));

    /// <summary>The pack level a code belongs to — tablets in the carton, or zero for the unit's barcode.</summary>
    private static int PackUnits(ProductListItem product, string barcode) =>
        product.Packs?.Levels.FirstOrDefault(l => string.Equals(l.Barcode, barcode, StringComparison.OrdinalIgnoreCase))?.Tablets ?? 0;

    /// <summary>
    /// A tile always adds a single unit, units 0.
    /// </summary>
    [RelayCommand]
    private void AddTile(ProductTile tile) => AddProduct(tile.Product);

    [RelayCommand]
    private void AddFirstResult()
    {
        // Enter on a search adds the top tile, then clears the search, which rebuilds the tiles
        // for the next product.
        if (IsSearching && Tiles.Count > 0)
        {
            AddProduct(Tiles[0].Product);
            SearchText = string.Empty;
        }
    }

    public bool AddProduct(ProductListItem product, int units = 0)
    {
        // A paused licence only blocks starting a bill; a bill already holding lines can still
        // take more.
        if (!_licence.CanWrite && _bill.IsEmpty)
        {
            BillMessage = "Sales are paused. See the message at the top of the screen.";
            return false;
        }

        // The bill works from the latest loaded copy of the product, not one a
        // tile kept from before a refresh.
        var cached = _products.FirstOrDefault(p => p.Id == product.Id) ?? product;
        // The line returned may already have a row, which is then refreshed rather than
        // duplicated; null means the bill refused the add.
        var line = _bill.Add(cached, units);
        if (line is null)
        {
            BillMessage = $"{product.Name} can't be added: the bill or the line is full.";
            return false;
        }

        // A successful add clears the previous sale's text and errors; clearing BillMessage also
        // withdraws any add-new offer.
        BillMessage = null;
        LastSaleText = null;
        ReceiptProblem = null;
        SaleError = null;

        var row = Lines.FirstOrDefault(l => ReferenceEquals(l.Line, line));
        if (row is null)
        {
            // New rows are numbered after the last one; Remove renumbers after a deletion.
            row = new BillLineViewModel(line, Lines.Count + 1)
            {
                HasExpiredStock = ShowExpiryWarning && _expired.Contains(product.Id),
                ShowRack = ShowGenericAndRack,
            };
            Lines.Add(row);
        }
        else
            row.Refresh();

        ScanWarning = row.HasExpiredStock ? $"{product.Name}: some stock expired — check the date" : null;

        // The row just added or grown becomes the selection, so + and − act on it next.
        SelectedLine = row;
        OnBillChanged();
        return true;
    }

    [RelayCommand]
    private void Increase(BillLineViewModel? line) => ChangeQuantity(line ?? SelectedLine, +1);

    [RelayCommand]
    private void Decrease(BillLineViewModel? line) => ChangeQuantity(line ?? SelectedLine, -1);

    /// <summary>
    /// Clamping lives in <see cref="Bill"/> (the add goes through the same
    /// band), so a + or − that the line can't take leaves both the row and
    /// the lines untouched.
    /// </summary>
    private void ChangeQuantity(BillLineViewModel? row, int by)
    {
        if (row is null)
            return;

        // The row is selected even when the quantity change is refused.
        SelectedLine = row;

        // Bill.SetQuantity reports whether anything changed; on false neither the row nor the
        // totals are refreshed.
        if (_bill.SetQuantity(row.Line, row.Line.Qty + by))
        {
            row.Refresh();
            OnBillChanged();
        }
    }

    /// <summary>Typing 2 into line 1's Qty box. <see cref="BillLineViewModel.Refresh"/> is what takes the normalised figure back.</summary>
    public void TypeQuantity(BillLineViewModel row, string text)
    {
        // NumberStyles.None rejects signs, spaces and separators, the round trip rejects leading
        // zeros, and the current quantity is skipped. Example: on a line of 1, typing "2" sets 2
        // while "02" and "+2" change nothing until the box is left.
        if (int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var qty) &&
            qty.ToString(CultureInfo.InvariantCulture) == text &&   // "02" must not walk its way to 2
            qty != row.Line.Qty &&
            _bill.SetQuantity(row.Line, qty))
        {
            row.Refresh();
            OnBillChanged();
        }
    }

    /// <summary>A blur or Enter comes back here even unchanged, so every box re-draws in one shape.</summary>
    public void SetQuantity(BillLineViewModel row, string text)
    {
        // Unlike TypeQuantity, the text is trimmed and leading zeros are accepted here.
        if (int.TryParse(text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var qty)
            && _bill.SetQuantity(row.Line, qty))
            OnBillChanged(); // the refresh below brings the clamped number back into the box too
        // Refreshed even when parsing fails, so an unreadable entry is replaced by the line's real
        // quantity.
        row.Refresh();
    }

    [RelayCommand]
    private void Remove(BillLineViewModel? line)
    {
        var row = line ?? SelectedLine;
        if (row is null)
            return;

        // The index is taken before removal to choose the neighbour.
        var index = Lines.IndexOf(row);
        _bill.Remove(row.Line);
        Lines.Remove(row);

        for (var i = 0; i < Lines.Count; i++)
            Lines[i].Number = i + 1;

        // The selection keeps its position, or moves to the new last row. Example: with three
        // rows, removing the third (index 2) gives Min(2, 1) = 1, the new last row; removing the
        // first selects the former second.
        SelectedLine = Lines.Count == 0 ? null : Lines[Math.Min(index, Lines.Count - 1)];
        OnBillChanged();
    }

    /// <summary>Up / Down walking the selection.</summary>
    public void MoveSelection(int by)
    {
        if (Lines.Count == 0)
            return;

        // With nothing selected either key goes to the last row. Example: three rows, first
        // selected, Up (by −1) gives −1, clamped to 0, so the first stays selected.
        var index = SelectedLine is null ? Lines.Count - 1 : Lines.IndexOf(SelectedLine) + by;
        SelectedLine = Lines[Math.Clamp(index, 0, Lines.Count - 1)];
    }

    // Picking a category drops out of search mode — pick a chip and that's where you are.
    [RelayCommand]
    private void ChooseChip(BillingChip chip)
    {
        // Clearing the search rebuilds the tiles once, and setting the chip rebuilds them again
        // only when it is a different chip.
        SearchText = string.Empty;
        ActiveChip = chip;
    }

    [RelayCommand]
    private void UseQuickAmount(QuickAmount amount)
    {
        // The value is written as formatted text, so the cash box's own change handler refreshes
        // the change display.
        CashText = Money.Format(amount.Value);
        FocusRequested?.Invoke(BillingFocus.Cash);
    }

    partial void OnActiveChipChanged(BillingChip? value) => ApplyTiles();

    partial void OnSearchTextChanged(string value) => ApplyTiles();

    partial void OnTileLimitChanged(int value) => ApplyTiles();

    /// <summary>
    /// Exactly one row carries IsSelected at a time.
    /// </summary>
    partial void OnSelectedLineChanged(BillLineViewModel? oldValue, BillLineViewModel? newValue)
    {
        if (oldValue is not null)
            oldValue.IsSelected = false;
        if (newValue is not null)
            newValue.IsSelected = true;
    }

    /// <summary>The add-product offer belongs to the message that named its barcode.</summary>
    partial void OnBillMessageChanged(string? value)
    {
        if (NewBarcode is { } barcode && (value is null || !value.Contains(barcode, StringComparison.Ordinal)))
            NewBarcode = null;
    }

    partial void OnFindBillChanged(FindBillViewModel? value) => NotifyTransactionState();

    partial void OnReturnDialogChanged(ReturnItemsViewModel? value) => NotifyTransactionState();

    partial void OnExchangeChanged(ExchangeCredit? value) => NotifyTransactionState();

    partial void OnProductFormChanged(ProductFormViewModel? value) => NotifyTransactionState();

    /// <summary>
    /// Tiles are a pane, not a transaction: bounded, and each one shows how
    /// many of it are already on the bill.
    /// </summary>
    private void ApplyTiles()
    {
        // Keyed by ProductId, so it relies on at most one bill line per product, since
        // ToDictionary rejects a repeated key.
        var inBill = _bill.Lines.ToDictionary(l => l.ProductId,
            l => l.Packs is null ? l.Qty : 1); // pack units stand in for one whole tile-sale, not their tablets

        var term = SearchText.Trim();
        IEnumerable<ProductListItem> source;

        // Example: for "para", a name starting with it ranks before one that contains it further
        // in, and each group runs A–Z.
        if (term.Length > 0)
        {
            // Starts-with before contains, A-Z inside each group (StringComparer keeps the locale's order).
            source = _products.Where(p => p.Matches(term))
                .OrderBy(p => p.Name.StartsWith(term, StringComparison.CurrentCultureIgnoreCase) ? 0 : 1)
                .ThenBy(p => p.Name, StringComparer.CurrentCulture);
        }
        else if (ActiveChip?.CategoryId is { } categoryId)
        {
            // A product's position in the frequent list becomes its rank; products not in the list
            // get int.MaxValue and follow by name. Every product of the category is listed.
            var rank = _frequent.Select((id, i) => (id, i)).ToDictionary(x => x.id, x => x.i);
            source = _products.Where(p => p.CategoryId == categoryId)
                .OrderBy(p => rank.GetValueOrDefault(p.Id, int.MaxValue))
                .ThenBy(p => p.Name, StringComparer.CurrentCulture); // culture-aware — "Amoxicillin" and "amoxicillin" side by side
        }
        else
        {
            // ToDictionary relies on product ids being unique in the loaded list.
            var byId = _products.ToDictionary(p => p.Id);
            // Frequent ids no longer in the catalog are dropped. Example: TileLimit 12 with five
            // known frequent ids gives those five, then the first seven other products by name.
            var top = _frequent.Where(byId.ContainsKey).Select(id => byId[id]).ToList();
            // Culture-aware again: ordinal put every capital first, so "aspirin" sat under "Zinc".
            source = top.Concat(_products.Where(p => !top.Contains(p)).OrderBy(p => p.Name, StringComparer.CurrentCulture))
                .Take(TileLimit);
        }

        // Each tile carries how many are on the bill, 0 when none.
        Tiles = source.Select(p => new ProductTile(p, inBill.GetValueOrDefault(p.Id))).ToList();
        // These depend on SearchText and Tiles, both of which may have just changed.
        OnPropertyChanged(nameof(IsSearching));
        OnPropertyChanged(nameof(SectionTitle));
        OnPropertyChanged(nameof(SectionHint));
        OnPropertyChanged(nameof(ShowAddSearched));
    }

    [RelayCommand(CanExecute = nameof(CanComplete))]
    private async Task CompleteAsync()
    {
        SaleError = null;

        // The typed rows, in the store's order — whatever the cash box doesn't cover.
        var payments = Payments.Select(p => p.ToDraft()).ToList();

        // With discounts not allowed the draft carries an empty discount, whatever the box holds.
        var draft = new SaleDraft(
            [.. _bill.Lines.Select(NewSaleLine.From)],
            AllowDiscount ? DiscountText : string.Empty,
            CashText,          // "" when every other mode on the bill covers its amount
            PrintReceipt,
            ReceiptCopies,     // the setting, not a checkbox
            Exchange,          // the credit goes with the sale
            payments);

        // The same rules the service applies, checked here first so the
        // boxes can show their reasons before anything is sent.
        var errors = BillingRules.Validate(_bill.Subtotal, !_bill.IsEmpty, DiscountText, CashText,
            credit: Credit, payments: payments);

        // A local failure stops here before IsCompleting is set and without calling the service.
        if (ShowErrors(errors))
            return;

        // Set before the await, so a second F12 or a scan during the save is refused.
        IsCompleting = true;
        try
        {
            // An exception propagates out of the command; finally still clears IsCompleting, and
            // the bill stays as it was.
            var result = await _billing.CompleteAsync(draft);

            // Everything the user can fix comes back as a value, and the
            // cashier's work stays exactly as it was.
            switch (result)
            {
                case CompleteSaleResult.Invalid invalid:
                    ShowErrors(invalid.Errors);
                    return;

                case CompleteSaleResult.Failed failed: // nothing saved
                    SaleError = failed.Message;
                    return;

                case CompleteSaleResult.Completed completed:
                    {
                        // Read before clearing, since the message wording depends on it.
                        var wasExchange = Exchange is not null;
                        Exchange = null; // saved — the credit went with this bill

                        // StartNextBill leaves LastSaleText and ReceiptProblem alone, so the
                        // values set next survive it.
                        StartNextBill();
                        // Wording is chosen in order: exchange, then a sale with a non-cash mode,
                        // then plain cash.
                        LastSaleText = wasExchange
                            ? $"Bill #{completed.Sale.BillNo} saved with the return (credit Rs {Money.Format(completed.Sale.ReturnCredit)}) · Change Rs {Money.Format(completed.Sale.Change)}"
                            : completed.Sale.OtherPaid > 0m
                                ? $"Bill #{completed.Sale.BillNo} saved · {ReceiptText.PaymentMode(completed.Sale)} · Change Rs {Money.Format(completed.Sale.Change)}"
                                : $"Bill #{completed.Sale.BillNo} saved · Change Rs {Money.Format(completed.Sale.Change)}";
                        ReceiptProblem = completed.ReceiptProblem;

                        // The reload also brings the next bill number and fresh stock.
                        await ReloadAsync(); // the tiles' "in bill" pills reset to zero

                        // On the Search box — keyboard and scan gun ready for the next bill.
                        FocusRequested?.Invoke(BillingFocus.Search);
                        break;
                    }
            }
        }
        finally
        {
            IsCompleting = false;
        }
    }

    private bool CanComplete() => !IsCompleting;

    /// <summary>
    /// Present the fields' reasons. A whole-bill error shows as the bill's
    /// message and sends the focus to the Search box.
    /// </summary>
    private bool ShowErrors(IReadOnlyDictionary<BillingField, string> errors)
    {
        // Every field's error is replaced, so a field absent from the map is cleared.
        DiscountError = errors.GetValueOrDefault(BillingField.Discount);
        CashError     = errors.GetValueOrDefault(BillingField.Cash);
        PaymentError  = errors.GetValueOrDefault(BillingField.Payment); // may be null — clears a fixed row

        // The bill-wide message is only set here, never cleared.
        if (errors.TryGetValue(BillingField.Bill, out var billWide))
            BillMessage = billWide;

        if (errors.Count == 0)
            return false;

        // Bill error → Search · discount → Discount · a payment row → that
        // row · anything else → the cash box.
        FocusPayment = Payments.LastOrDefault();
        // On a payment error the last row is the one focused, and only when a row exists;
        // otherwise the focus falls to the cash box.
        FocusRequested?.Invoke(errors.ContainsKey(BillingField.Bill) ? BillingFocus.Search
            : errors.ContainsKey(BillingField.Discount) ? BillingFocus.Discount
            : errors.ContainsKey(BillingField.Payment) && FocusPayment is not null ? BillingFocus.Payment
            : BillingFocus.Cash);
        return true;
    }

    /// <summary>
    /// Resets the bill work area for the next bill. The scan box focus is
    /// requested by the caller only where it wants it.
    /// </summary>
    private void StartNextBill()
    {
        // The model and its rows are cleared together so Lines and the bill stay in step.
        ScanWarning = null;
        _bill.Clear();
        Lines.Clear();
        SelectedLine = null;
        // Setting these texts runs their change handlers, which clear errors and raise the totals
        // again.
        DiscountText = string.Empty;
        CashText = string.Empty;
        // Payments.Clear bypasses OnPaymentsChanged, so its properties are raised by hand below.
        Payments.Clear();
        PaymentError = null;
        OnPropertyChanged(nameof(HasPayments));
        OnPropertyChanged(nameof(OtherPaid));
        OnPropertyChanged(nameof(AvailablePaymentModes));
        OnPropertyChanged(nameof(ShowQuickAmounts));
        DiscountError = null;
        CashError = null;
        BillMessage = null;
        PrintReceipt = PrintReceiptByDefault; // a new bill, the setting again
        // Raises the line, total and tile properties and reports the transaction as no longer
        // active.
        OnBillChanged();
    }

    /// <summary>A bill with lines, an exchange or an open dialog is work in progress.</summary>
    public bool HasActiveTransaction => !_bill.IsEmpty || HasExchange || HasOpenDialog;

    /// <summary>
    /// Raised only when HasActiveTransaction flips. Example: adding a second line raises nothing;
    /// removing the last line of a plain bill raises once.
    /// </summary>
    public event EventHandler? TransactionStateChanged;

    private void NotifyTransactionState()
    {
        if (HasActiveTransaction != _wasActive)
        {
            _wasActive = HasActiveTransaction;
            TransactionStateChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// The full refresh after any change to the lines: transaction state, line summaries, pay
    /// figures and tiles.
    /// </summary>
    private void OnBillChanged()
    {
        NotifyTransactionState();
        OnPropertyChanged(nameof(HasLines));
        OnPropertyChanged(nameof(ItemsText));
        OnPropertyChanged(nameof(SubtotalLabel));
        OnPropertyChanged(nameof(SubtotalText));
        OnPayChanged();
        // Tiles are rebuilt last so their in-bill counts match the changed lines.
        ApplyTiles();
    }

    /// <summary>
    /// The totals side only, used for discount, payment-row and credit changes that leave the lines
    /// alone.
    /// </summary>
    private void OnPayChanged()
    {
        OnPropertyChanged(nameof(Discount));
        OnPropertyChanged(nameof(Total));
        OnPropertyChanged(nameof(Credit));
        OnPropertyChanged(nameof(Due));
        OnPropertyChanged(nameof(TotalText));
        OnPropertyChanged(nameof(QuickAmounts));
        OnPropertyChanged(nameof(ChangeState));
        OnPropertyChanged(nameof(ChangeLabel));
        OnPropertyChanged(nameof(ChangeText));
    }

    /// <summary>The lines already on the bill take the freshly loaded stock.</summary>
    private void RefreshStock()
    {
        foreach (var row in Lines)
        {
            var product = _products.FirstOrDefault(p => p.Id == row.Line.ProductId);
            // A product dropped from the catalog keeps the stock its line already had.
            if (product is not null)
            {
                _bill.UpdateStock(product.Id, product.StockQty);
                row.Refresh();
            }
        }
    }

    /// <summary>
    /// Ids of products with expired stock left, from the last successful expiry load.
    /// </summary>
    private IReadOnlySet<int> _expired = new HashSet<int>();

    /// <summary>
    /// Set only by ApplyBusinessProfile, from the expiry_warning switch.
    /// </summary>
    public bool ShowExpiryWarning { get; private set; }

    /// <summary>
    /// The business profile's switches shape what there is to see: quick picks,
    /// pack sizes, generic and rack, and the expired-stock warning.
    /// </summary>
    public void ApplyBusinessProfile(BusinessProfile profile)
    {
        ShowQuickPicks = profile.IsOn("quick_pick_grid");
        ShowPackQuantities = profile.IsOn("pack_sizes");
        ShowGenericAndRack = profile.IsOn("generic_rack");
        // Rows already on the bill take the new switches at once, not only rows added later.
        foreach (var row in Lines)
            row.ShowRack = ShowGenericAndRack;
        ShowExpiryWarning = profile.IsOn("expiry_warning");
        // Turning the warning off clears every row's flag; turning it on uses the set from the
        // last expiry load.
        foreach (var row in Lines)
            row.HasExpiredStock = ShowExpiryWarning && _expired.Contains(row.Line.ProductId);
    }

    [RelayCommand]
    private async Task OpenReturnAsync()
    {
        // Nothing opens without both return services and write access, or while another dialog is
        // up.
        if (!CanReturn || HasOpenDialog)
            return;

        // The chosen-bill callback starts OnBillChosenAsync without awaiting it; that method
        // catches its own load failures.
        var dialog = new FindBillViewModel(_history!, _clock ?? new SystemTimeClock(), id => _ = OnBillChosenAsync(id));
        FindBill = dialog;
        // FindBill is set before loading, so the dialog is open while its list loads.
        await dialog.LoadAsync();
    }

    /// <summary>The scanner's path: open straight on the typed bill.</summary>
    private async Task OpenReturnForScannedBillAsync(string billNo)
    {
        // OnScanned reaches this only with no dialog open and CanReturn true, so no guard is
        // repeated here.
        var dialog = new FindBillViewModel(_history!, _clock ?? new SystemTimeClock(), id => _ = OnBillChosenAsync(id))
        {
            SearchText = billNo,
        };
        FindBill = dialog;
        await dialog.OpenScannedAsync(billNo);
    }

    /// <summary>
    /// Find Bill closed: a chosen sale opens the return-items dialog.
    /// </summary>
    private async Task OnBillChosenAsync(long? saleId)
    {
        // Cleared first, so Find Bill closes whether or not a return follows.
        FindBill = null;

        // A null id means no bill was chosen; a missing returns service also ends here.
        if (saleId is not { } id || _returns is null)
            return;

        try
        {
            var bill = await _returns.LoadAsync(id);
            // A sale the returns service doesn't find opens nothing and shows no message.
            if (bill is not null)
                ReturnDialog = new ReturnItemsViewModel(bill, _returns, (_clock ?? new SystemTimeClock()).Now, OnReturnClosed);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            BillMessage = "This bill couldn't be loaded for a return. Check the connection to the store database.";
        }
    }

    private void OnReturnClosed(ReturnItemsOutcome outcome)
    {
        // Cleared before acting on the outcome, so HasOpenDialog is already false when an exchange
        // starts.
        ReturnDialog = null;

        switch (outcome)
        {
            case ReturnItemsOutcome.Refunded refunded:
                // Saved, and that was all — a plain return leaves the bill in
                // progress alone.
                LastSaleText = $"Return {refunded.Return.ReturnNo} saved · refund Rs {Money.Format(refunded.Return.RefundTotal)} to the customer";

                // The return's own receipt outcome, not the bill's.
                ReceiptProblem = refunded.ReceiptProblem;
                // The reload runs without being awaited; its own catches set LoadError on failure.
                _ = ReloadAsync(); // stock just went back in
                break;

            case ReturnItemsOutcome.Exchange exchange:
                // The credit onto this bill — and no receipt yet: the bill's
                // print shows return and items together.
                StartExchange(exchange.Credit);
                break;
        }

        // Every outcome, including a dismissed dialog, hands the focus back to the Search box.
        FocusRequested?.Invoke(BillingFocus.Search);
    }

    /// <summary>Asks the view to move the focus to one of the billing boxes.</summary>
    public event Action<BillingFocus>? FocusRequested;

    /// <summary>
    /// The list used when discounts are off; Shortcuts drops the F6 row when returns aren't
    /// possible.
    /// </summary>
    public static readonly IReadOnlyList<ShortcutHint> KeysNoDiscount =
    [
        new(["F2"], "Search product"),
        new(["+", "−"], "Change quantity"),
        new(["Del"], "Remove item"),
        new(["F9"], "Cash received"),
        new(["F12"], "Complete sale"),
        new(["F6"], "Return"),
    ];

    /// <summary>
    /// The same keys with F4 for the discount box.
    /// </summary>
    public static readonly IReadOnlyList<ShortcutHint> Keys =
    [
        new(["F2"], "Search product"),
        new(["+", "−"], "Change quantity"),
        new(["Del"], "Remove item"),
        new(["F4"], "Discount"),
        new(["F9"], "Cash received"),
        new(["F12"], "Complete sale"),
        new(["F6"], "Return"),
    ];

    /// <summary>
    /// The fallback clock on local machine time, used wherever no IClock was given.
    /// </summary>
    private sealed class SystemTimeClock : IClock
    {
        public DateTimeOffset Now => DateTimeOffset.Now;
    }
}
