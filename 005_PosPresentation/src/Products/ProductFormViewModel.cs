/*
 * Drives the one form used both to add and to edit a product. Two async factories load the
 * catalog's categories and the store's racks, plus the product when editing, and pass them to a
 * private constructor that fills every box. Each box is an observable property, and typing in one
 * clears its own error. The pack boxes are turned into a PackDraft and checked by
 * ProductRules.ValidatePacks with a throwaway error map, which drives the live hints. Save builds
 * a ProductDraft and sends it to the catalog with the id and the loaded row version; the result
 * either raises Closed, fills the per-field errors, or shows a conflict message. IsBusy stops Save
 * and barcode generation from running while either is in progress.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pos.Core.Catalog;
using Pos.Presentation.Shell;

namespace Pos.Presentation.Products;

/// <summary>
/// The product form: add and edit both use this one form. Validation text comes from Core; this
/// class only asks it the questions, so the rules have one home.
/// </summary>
public sealed partial class ProductFormViewModel : ObservableObject
{
    public const string AddSubtitle = "Fill in the details, then save. Add the stock you have now, or later in Inventory.";

    /// <summary>
    /// BarcodeHint chooses among these three: the maker hint by default, NewStoreHint for a store
    /// barcode while adding, and StoreHint while editing.
    /// </summary>
    public const string MakerHint = "Scan or type the maker's barcode, or generate a store barcode.";
    public const string NewStoreHint = "Store barcode in Code 128, unique in this store. Not a global EAN/UPC number.";
    public const string StoreHint = "Store barcode in Code 128, unique in this store.";

    private readonly IProductCatalog _catalog;
    private readonly int? _id;            // null when adding a product
    /// <summary>
    /// Stays 0 when adding, because the constructor returns before setting it; Save passes it along
    /// with _id in both cases.
    /// </summary>
    private readonly uint _rowVersion;    // what we loaded, so a concurrently edited record never loses an update silently
    private readonly PackSizes? _savedPacks; // the product's own record, when editing one that has packs
    private readonly ICategoryAdmin? _categoryAdmin;
    private readonly IRackAdmin? _rackAdmin;

    /// <summary>
    /// Writes the underscore backing fields rather than the properties, so none of the partial
    /// change handlers run during load and no errors are cleared or hints raised before the form is
    /// shown.
    /// </summary>
    private ProductFormViewModel(IProductCatalog catalog, IReadOnlyList<CategoryInfo> categories, Product? product,
        bool packsAllowed = false, bool genericAllowed = false, IReadOnlyList<RackInfo>? racks = null,
        ICategoryAdmin? categoryAdmin = null, IRackAdmin? rackAdmin = null)
    {
        _catalog = catalog;
        _categoryAdmin = categoryAdmin;
        _rackAdmin = rackAdmin;
        Categories = new ObservableCollection<CategoryInfo>(categories);
        // None is always at index 0. Each store rack becomes a choice built with the rack name for
        // both arguments, in the order RacksOf returned them.
        Racks = [RackChoice.None, .. (racks ?? Array.Empty<RackInfo>()).Select(r => new RackChoice(r.Name, r.Name))];
        var current = product?.RackLocation;
        // A rack the product still names but the store list lacks is added at the end, so the
        // picker can show the saved value. For example, with store racks A-1 and B-2 and a product
        // on Old-9, the list becomes None, A-1, B-2, Old-9.
        if (current != null && Racks.All(r => r.Name != current))
        {
            Racks.Add(new(current, current));
        }

        // Each flag is true when Settings allows it or the product already holds data for it. For
        // a null product, product?.Packs.Count > 0 is false, because comparing a null int? with 0
        // yields false.
        ShowGenericAndRack = genericAllowed || product?.GenericName != null || product?.RackLocation != null;
        _genericNameText = product?.GenericName ?? string.Empty;
        _rackText = product?.RackLocation ?? string.Empty;
        ShowUnitsTab = packsAllowed || product?.Packs.Count > 0;

        // Add path: only the titles and a low-stock text of "8" are set. Every other box stays
        // empty and _id stays null, so Save is sent no id.
        if (product == null)
        {
            Title = "Add product";
            Subtitle = AddSubtitle;
            SaveLabel = "Save product";
            _lowStockText = "8";
            return;
        }

        _id = product.Id;
        _rowVersion = product.RowVersion;
        Title = "Edit product";
        Subtitle = product.Name;
        SaveLabel = "Save changes";
        _name = product.Name;
        _barcode = product.Barcode ?? string.Empty;
        // The loaded barcode becomes the reference that BarcodeWarning compares the field against.
        _trustedBarcode = product.Barcode;
        // Only a store-kind barcode is remembered as StoreBarcode, which keeps IsStoreBarcode true
        // for as long as the field still holds that code.
        _storeBarcode = product.BarcodeKind == BarcodeKind.Store ? product.Barcode : null;
        _categoryId = product.CategoryId;
        _unit = product.Unit;
        // Amounts and levels are formatted by ProductRules, the same class whose ValidatePacks
        // reads the pack boxes back.
        _priceText = ProductRules.FormatAmount(product.Price);
        _costText = product.Cost is { } cost ? ProductRules.FormatAmount(cost) : string.Empty;
        _lowStockText = ProductRules.EditText(product.LowStockLevel);
        TrackExpiry = product.TrackExpiry;
        Stock = product.StockQty;
        StockLevel = product.LowStockLevel;

        // Maps the saved packs back onto the two count boxes. With strips, the first box gets
        // strips per box and the second gets tablets per strip. Without strips, the first box gets
        // 1 and the second gets the per-box count. For example, 5 strips of 10 shows 5 and 10, and
        // a box of 30 with no strips shows 1 and 30; PackDraftNow reads both layouts back the same
        // way.
        if (product.PackSizes is { } packs)
        {
            _savedPacks = packs;
            _stripsText = (packs.TabletsPerStrip.HasValue ? packs.PerBox : 1).ToString(CultureInfo.InvariantCulture);
            _perStripText = (packs.TabletsPerStrip ?? packs.PerBox).ToString(CultureInfo.InvariantCulture);
            _boxPriceText = ProductRules.FormatAmount(packs.Biggest.Price);
            // Only a typed tablet price is put in the box. A worked-out price leaves the box
            // empty, so TabletPricePlaceholder shows the worked-out figure instead.
            _tabletPriceText = packs.Smallest.PriceTyped ? ProductRules.FormatAmount(packs.Smallest.Price) : string.Empty;
            _boxBarcode = packs.Biggest.Barcode ?? string.Empty;
            _smallestName = packs.Smallest.Name;
            _stripBarcode = packs.StripLevel?.Barcode ?? string.Empty;
            // Cost and the low-stock level are kept per smallest unit; the form shows them per box.
            _costText = product.Cost is { } unitCost
                ? ProductRules.FormatAmount(Math.Round(unitCost * packs.TabletsPerBox, 2))
                : string.Empty;
            // Worked example: a level of 100 tablets with 50 per box shows as 2, and a cost of
            // 2.50 a tablet shows as 125 a box. The division is not rounded before EditText.
            _lowStockText = product.LowStockLevel is { } lowLevel
                ? ProductRules.EditText(lowLevel / packs.TabletsPerBox)
                : string.Empty;
        }
    }

    /// <param name="packsAllowed">Show the Units tab now. False keeps it hidden while the toggle in
    /// Settings is off. A product that already has packs shows its tab and its numbers regardless:
    /// turning the toggle off later must not hide what is saved.</param>
    /// <param name="genericAllowed">Show Generic name and Rack on the overview tab. False keeps both
    /// off it while the toggle in Settings is off. A product with either already set shows it
    /// regardless, as packs do.</param>
    public static async Task<ProductFormViewModel> ForAddAsync(IProductCatalog catalog, bool packsAllowed = false, bool genericAllowed = false, ICategoryAdmin? categoryAdmin = null, IRackAdmin? rackAdmin = null)
    {
        // Categories are fetched before racks. A failure here is not caught, so opening the form
        // fails, unlike a failure in the rack list.
        var categories = await catalog.CategoriesAsync();
        // New, so the list is what the store has and brings no extra row of its own.
        return new(catalog, categories, null, packsAllowed, genericAllowed, await RacksOf(rackAdmin), categoryAdmin, rackAdmin);
    }

    /// <summary>Null when the product no longer exists (another computer soft-deleted it).</summary>
    public static async Task<ProductFormViewModel?> ForEditAsync(IProductCatalog catalog, int id, bool packsAllowed = false, bool genericAllowed = false, ICategoryAdmin? categoryAdmin = null, IRackAdmin? rackAdmin = null)
    {
        // When the product is gone, null is returned before categories or racks are fetched.
        var product = await catalog.GetAsync(id);
        if (product == null)
        {
            return null;
        }
        var categories = await catalog.CategoriesAsync();
        return new(catalog, categories, product, packsAllowed, genericAllowed, await RacksOf(rackAdmin), categoryAdmin, rackAdmin);
    }

    // The store's racks, for the picker. A rack admin that fails leaves the picker on None rather
    // than stopping the form from opening.
    private static async Task<IReadOnlyList<RackInfo>> RacksOf(IRackAdmin? admin)
    {
        if (admin == null)
        {
            return Array.Empty<RackInfo>();
        }
        // Any exception other than OutOfMemoryException gives an empty list. The constructor turns
        // that into a picker holding only None, plus the product's own rack when editing.
        try
        {
            return await admin.RacksAsync();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return Array.Empty<RackInfo>();
        }
    }

    // Racks offers None first, then the store's, plus - in edit - the product's own where the
    // store no longer has it.
    public ObservableCollection<RackChoice> Racks { get; }

    /// <summary>Whether the manager may add a rack here.</summary>
    public bool CanAddRack => _rackAdmin != null;
    /// <summary>
    /// Each Add button's command uses one of these as its CanExecute, so a button is enabled only
    /// when the matching admin was passed to the factory.
    /// </summary>
    public bool CanAddCategory => _categoryAdmin != null;

    /// <summary>The Add name box shown over the form (null when closed). "Category" or "Rack" as
    /// its title says. The form behind it keeps what was typed: the box asks a question, it does
    /// not replace the form.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsNameEntryOpen))]
    private NameEntryViewModel? _nameEntry;

    /// <summary>Whether <see cref="NameEntry"/> is open to type in, so the view binds one boolean.</summary>
    public bool IsNameEntryOpen => NameEntry != null;

    [RelayCommand(CanExecute = nameof(CanAddCategory))]
    private void AddCategory()
    {
        // Opens the name box with a callback that returns null once the category is saved, or
        // Core's message when the name is invalid or the save failed. The second callback closes
        // the box by setting NameEntry back to null.
        NameEntry = new NameEntryViewModel("Add category", "Category name",
            "A short name, e.g. Syrups or Baby care", CategoryRules.NameMax, async name =>
            {
                switch (await _categoryAdmin!.AddAsync(name))
                {
                    case CategoryResult.Saved saved:
                        Categories.Add(saved.Category);
                        CategoryId = saved.Category.Id; // select the one just added
                        return null;
                    case CategoryResult.Invalid invalid:
                        return invalid.Message;
                    case CategoryResult.Failed failed:
                        return failed.Message;
                    // Any other result type returns null, the same as Saved, but adds and selects
                    // nothing.
                    default:
                        return null;
                }
            }, () => NameEntry = null);
    }

    [RelayCommand(CanExecute = nameof(CanAddRack))]
    private void AddRack()
    {
        NameEntry = new NameEntryViewModel("Add rack", "Rack name", "A short name, e.g. B-3 or Fridge",
            RackRules.NameMax, async name =>
            {
                switch (await _rackAdmin!.AddAsync(name))
                {
                    case RackResult.Saved saved:
                        // Put into the list where Racks would have found it (the list is loaded
                        // sorted, after None), rather than appended.
                        var at = 1;
                        // Starts at 1 to step over None, then moves past every name that is
                        // ordinally smaller. For example, with None, A-1, C-2 and a new B-3, the
                        // loop stops at 2 and the list becomes None, A-1, B-3, C-2.
                        while (at < Racks.Count && string.CompareOrdinal(Racks[at].Name, saved.Rack.Name) < 0)
                        {
                            at++;
                        }
                        Racks.Insert(at, new(saved.Rack.Name, saved.Rack.Name));
                        RackText = saved.Rack.Name; // select the one just added
                        return null;
                    case RackResult.Invalid invalid:
                        return invalid.Message;
                    case RackResult.Failed failed:
                        return failed.Message;
                    default:
                        return null;
                }
            }, () => NameEntry = null);
    }

    // Generic name and Rack: on the overview tab, shown whenever the Settings toggle is on or the
    // product already has either.
    public bool ShowGenericAndRack { get; }

    /// <summary>
    /// Free text that Save sends exactly as typed. Core's messages for these two come back into
    /// GenericNameError and RackError through ShowErrors.
    /// </summary>
    [ObservableProperty]
    private string _genericNameText = string.Empty;

    [ObservableProperty]
    private string _rackText = string.Empty;

    [ObservableProperty]
    private string? _genericNameError;

    [ObservableProperty]
    private string? _rackError;

    /// <summary>
    /// Typing in a box clears only that box's error; errors on the other boxes stay until the next
    /// save.
    /// </summary>
    partial void OnGenericNameTextChanged(string value) => GenericNameError = null;

    partial void OnRackTextChanged(string value) => RackError = null;

    /// <summary>Whether the Units tab shows for this product. When the product already has packs,
    /// this stays true no matter what the toggle says now.</summary>
    public bool ShowUnitsTab { get; }

    /// <summary>
    /// Starts false, so the form always opens on Details. ChooseTab and ShowErrors are the only
    /// code here that changes it.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsDetailsTab))]
    private bool _isUnitsTab;

    // The tab for everything that always applies (name, barcode, category, price, cost, alert).
    // The mirror of IsUnitsTab is what the Details radio binds.
    public bool IsDetailsTab => !IsUnitsTab;

    /// <summary>
    /// Any argument other than exactly "Units", including null, selects Details.
    /// </summary>
    [RelayCommand]
    private void ChooseTab(string? tab) => IsUnitsTab = tab == "Units";

    // Packaging: what a product comes in, and the word for its smallest unit.
    public IReadOnlyList<string> SmallestNames => PackSizes.SmallestNames;

    /// <summary>
    /// Holds the saved smallest unit when editing and "Tablet" otherwise. Every hint that names the
    /// unit is raised again when it changes.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(SmallestPlural), nameof(PackTotal), nameof(ScanText),
        nameof(TabletPricePlaceholder), nameof(TabletPriceLabel), nameof(WorkedOutHint), nameof(SoldText),
        nameof(PrintedHint), nameof(IntroText), nameof(PerStripUnit))]
    private string _smallestName = "Tablet";

    public string SmallestPlural => PackSizes.Plural(SmallestName);

    public string IntroText => "How this medicine is packed. Stock, bills and receipts count " + SmallestPlural + ".";

    public string PrintedHint => "As printed on the box: 5x10 means 5 strips of 10 " + SmallestPlural
                               + ". One strip, or none? Type 1 in the first box.";

    public string PerStripUnit => SmallestPlural + " per strip";

    public string StripsUnit => "strips";

    public string TabletPriceLabel => SmallestName + " price";

    /// <summary>
    /// The first count box: strips per box when strips apply, or the per-box count when the second
    /// box holds 1. A change raises every dependent hint again and, through PackChanged, clears the
    /// count errors.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasPacks), nameof(HasStrips), nameof(PackTotal),
        nameof(ScanText), nameof(TabletPricePlaceholder), nameof(WorkedOutHint), nameof(SoldText),
        nameof(PerStripUnit), nameof(StripsUnit), nameof(BarcodeLabel), nameof(BarcodeHint))]
    private string _stripsText = string.Empty;

    /// <summary>
    /// The second count box: the number of units per strip, or the per-box count when the first box
    /// holds 1.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasPacks), nameof(HasStrips), nameof(PackTotal),
        nameof(ScanText), nameof(TabletPricePlaceholder), nameof(WorkedOutHint), nameof(SoldText),
        nameof(PerStripUnit), nameof(StripsUnit), nameof(BarcodeLabel), nameof(BarcodeHint))]
    private string _perStripText = string.Empty;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasPacks), nameof(TabletPricePlaceholder),
        nameof(WorkedOutHint), nameof(SoldText), nameof(BarcodeLabel), nameof(BarcodeHint))]
    private string _boxPriceText = string.Empty;

    /// <summary>
    /// A change here clears only its own error. It does not go through PackChanged, because the
    /// overview hints do not depend on it.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(WorkedOutHint), nameof(SoldText))]
    private string _tabletPriceText = string.Empty;

    [ObservableProperty]
    private string _boxBarcode = string.Empty;

    [ObservableProperty]
    private string _stripBarcode = string.Empty;

    [ObservableProperty]
    private string? _stripsError;

    [ObservableProperty]
    private string? _perStripError;

    [ObservableProperty]
    private string? _boxPriceError;

    [ObservableProperty]
    private string? _tabletPriceError;

    [ObservableProperty]
    private string? _boxBarcodeError;

    [ObservableProperty]
    private string? _stripBarcodeError;

    /// <summary>
    /// Count and box-price edits both run PackChanged, which clears all three errors together,
    /// since ShowErrors may have put a reworded layout error on either count box.
    /// </summary>
    partial void OnStripsTextChanged(string value) => PackChanged();

    partial void OnPerStripTextChanged(string value) => PackChanged();

    partial void OnBoxPriceTextChanged(string value) => PackChanged();

    partial void OnTabletPriceTextChanged(string value) => TabletPriceError = null;

    partial void OnBoxBarcodeChanged(string value) => BoxBarcodeError = null;

    partial void OnStripBarcodeChanged(string value) => StripBarcodeError = null;

    [ObservableProperty]
    private string _name = string.Empty;

    /// <summary>
    /// A change raises the hint, the store flag and the warning again. It also rechecks Generate,
    /// which is allowed only while the field is empty.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(BarcodeHint), nameof(IsStoreBarcode), nameof(BarcodeWarning)), NotifyCanExecuteChangedFor(nameof(GenerateBarcodeCommand))]
    private string _barcode = string.Empty;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(BarcodeHint), nameof(IsStoreBarcode))]
    private string? _storeBarcode;

    [ObservableProperty]
    private int? _categoryId;

    [ObservableProperty]
    private ProductUnit _unit;

    // The barcode the product was loaded with, or the one last scanned in, for BarcodeWarning.
    private string? _trustedBarcode;

    /// <summary>Whether packs are being typed on the Units tab.</summary>
    public bool HasPacks => ShowUnitsTab
        && (StripsText.Trim().Length > 0 || PerStripText.Trim().Length > 0 || BoxPriceText.Trim().Length > 0);

    /// <summary>Whether the strips level is worked out from what is typed here, for the screen's hints.
    /// False for box, and box + tablets (no strips) - the hints say what Save will do rather than
    /// describing what was asked for.</summary>
    public bool HasStrips => StripsText.Trim() is { Length: > 0 } and not "1" && !BoxCountInFirst;

    /// <summary>Whether the count was typed in the first box with 1 in the second. The product has
    /// no strips then: the first box holds how many the box has.</summary>
    public bool BoxCountInFirst => StripsText.Trim() is { Length: > 0 } and not "1" && PerStripText.Trim() == "1";

    /// <summary>What is typed, valid, or null while the boxes do not add up to packs at all.</summary>
    private PackSizes? TypedPacks => ProductRules.ValidatePacks(PackDraftNow(), new Dictionary<ProductField, string>());

    /// <summary>Typed packs with the tablet price taken out, whatever was in it: what the hints are
    /// worked out from while the two prices are still being entered, so the worked-out line is how
    /// the pharmacist knows the boxes add up before typing the second price.</summary>
    private PackSizes? WorkedOutPacks => ProductRules.ValidatePacks(PackDraftNow() with { TabletPriceText = string.Empty },
        new Dictionary<ProductField, string>());

    /// <summary>How many the box makes: "= 10 tablets in a box". Worked out with a stand-in box price,
    /// so it shows while the counts are still being typed. Null before they add up at all.</summary>
    public string? PackTotal
    {
        // Each read builds a new draft and validates it, so the value always reflects the current
        // boxes.
        get
        {
            // The two prices are replaced before validating, so only the counts and the unit name
            // decide the result. For example, 5 and 10 typed gives 50 tablets in a box before any
            // price is entered.
            PackSizes? packs = ProductRules.ValidatePacks(PackDraftNow() with { BoxPriceText = "1", TabletPriceText = string.Empty },
                new Dictionary<ProductField, string>());
            return packs == null
                ? null
                : "= " + PackSizes.Words(packs.TabletsPerBox, packs.Smallest.Name) + " in a box";
        }
    }

    /// <summary>The tablet price as the box price works it out, for the empty tablet box.</summary>
    public string TabletPricePlaceholder => WorkedOutPacks?.Smallest.Price is { } price
        ? ProductRules.FormatAmount(price)
        : string.Empty;

    /// <summary>Null when the tablet price was typed, or when the packs do not add up.</summary>
    public string? WorkedOutHint => TabletPriceText.Trim().Length == 0 && WorkedOutPacks is { } p
        ? (p.Smallest.Price * p.TabletsPerBox == p.Biggest.Price
            ? $"Worked out: Rs {ProductRules.FormatAmount(p.Biggest.Price)} ÷ {PackSizes.Words(p.TabletsPerBox, p.Smallest.Name)}. Type one to change it."
            : $"Worked out: Rs {ProductRules.FormatAmount(p.Biggest.Price)} ÷ {PackSizes.Words(p.TabletsPerBox, p.Smallest.Name)}, rounded up to a whole rupee. Type one to change it.")
        : null;

    /// <summary>"Sold by the tablet at Rs 10.00 each" once the packs add up, null before that.</summary>
    public string? SoldText => TypedPacks is { } p
        ? $"Sold by the {p.Smallest.Name.ToLowerInvariant()} at Rs {ProductRules.FormatAmount(p.Smallest.Price)} each"
        : null;

    /// <summary>"Scanning the medicine adds a strip (10 tablets). The box barcode adds a box (50
    /// tablets)." - or, for a single level, "adds a box" with nothing naming a strip.</summary>
    public string? ScanText => TypedPacks is { } p
        ? (p.StripLevel is { } strip
            ? $"Scanning the medicine adds a strip ({PackSizes.Words(strip.Tablets, p.Smallest.Name)}). The box barcode adds a box ({PackSizes.Words(p.TabletsPerBox, p.Smallest.Name)})."
            : "Scanning the medicine adds a box (" + PackSizes.Words(p.TabletsPerBox, p.Smallest.Name) + ").")
        : null;

    /// <summary>
    /// Maps the boxes onto Core's layout. With strips (first box neither empty nor 1, second box
    /// not 1), the per-box count is the first box and the per-strip count is the second, or "0"
    /// when the second box is empty. With 1 in the second box, the per-box count is the first box
    /// and there are no strips. Otherwise the per-box count is the second box. For example, 5 and
    /// 10 gives 5 strips of 10, 30 and 1 gives a box of 30, and 1 and 30 gives a box of 30.
    /// </summary>
    private PackDraft PackDraftNow() => new()
    {
        PerBoxText = HasStrips || BoxCountInFirst ? StripsText : PerStripText,
        TabletsPerStripText = HasStrips ? (PerStripText.Trim().Length > 0 ? PerStripText : "0") : string.Empty,
        BoxPriceText = BoxPriceText,
        TabletPriceText = TabletPriceText,
        BoxBarcode = BoxBarcode,
        StripBarcode = StripBarcode,
        SmallestName = SmallestName,
    };

    /// <summary>A change to the counts or the box price clears their errors and refreshes the hints
    /// that read differently once packs apply.</summary>
    private void PackChanged()
    {
        StripsError = null;
        PerStripError = null;
        BoxPriceError = null;
        // These overview hints change wording with HasPacks, but the generated notifications on
        // the pack boxes do not list them, so they are raised by hand here.
        OnPropertyChanged(nameof(PriceHintNow));
        OnPropertyChanged(nameof(CostHintNow));
        OnPropertyChanged(nameof(LowStockHintNow));
        OnPropertyChanged(nameof(OpeningStockHint));
    }

    // The overview hints while packs apply: prices move to the Units tab, cost and the alert count boxes.
    public string PriceHintNow => HasPacks ? "Prices are on the Units tab." : PriceHint;

    public string CostHintNow => HasPacks ? "What you paid for one box. Not shown to customers." : CostHint;

    public string LowStockHintNow => HasPacks ? "In boxes. Shows Low stock at or below this." : LowStockHint;

    /// <summary>
    /// When packs apply, the cost and low-stock texts are read per box, as the constructor showed
    /// them. The hints below say so once HasPacks is true.
    /// </summary>
    [ObservableProperty]
    private string _priceText = string.Empty;

    [ObservableProperty]
    private string _costText = string.Empty;

    [ObservableProperty]
    private string _lowStockText = string.Empty;

    [ObservableProperty]
    private bool _trackExpiry;

    [ObservableProperty]
    private string? _nameError;

    [ObservableProperty]
    private string? _barcodeError;

    [ObservableProperty]
    private string? _categoryError;

    [ObservableProperty]
    private string? _priceError;

    [ObservableProperty]
    private string? _costError;

    [ObservableProperty]
    private string? _lowStockError;

    /// <summary>The first count, typed in Add only.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(OpeningStockHint))]
    private string _openingStockText = string.Empty;

    [ObservableProperty]
    private string? _openingStockError;

    /// <summary>
    /// Holds the conflict message from Save. It is cleared when the next save starts, not by
    /// typing.
    /// </summary>
    [ObservableProperty]
    private string? _formError;

    /// <summary>
    /// Set for the whole run of Save and Generate. It rechecks both commands, so each is disabled
    /// while either one runs.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SaveCommand), nameof(GenerateBarcodeCommand))]
    private bool _isBusy;

    partial void OnNameChanged(string value) => NameError = null;

    partial void OnBarcodeChanged(string value) => BarcodeError = null;

    partial void OnCategoryIdChanged(int? value) => CategoryError = null;

    /// <summary>
    /// The unit word appears in the stock line and in the opening-stock hint, so both are raised
    /// again when the unit changes.
    /// </summary>
    partial void OnUnitChanged(ProductUnit value)
    {
        OnPropertyChanged(nameof(StockText));
        OnPropertyChanged(nameof(OpeningStockHint));
    }

    partial void OnPriceTextChanged(string value) => PriceError = null;

    partial void OnCostTextChanged(string value) => CostError = null;

    partial void OnLowStockTextChanged(string value) => LowStockError = null;

    partial void OnOpeningStockTextChanged(string value) => OpeningStockError = null;

    /// <summary>The current count, and what counts as low (null = no alert). From the product in
    /// Edit; Add shows neither.</summary>
    public decimal Stock { get; }
    /// <summary>
    /// Both keep their defaults of 0 and null when adding. StockBadge also checks IsEdit, so no
    /// badge can show there.
    /// </summary>
    public decimal? StockLevel { get; }

    /// <summary>True when the form edits a stored product; false when it adds one.</summary>
    public bool IsEdit => _id is not null;

    public bool ShowOpeningStock => !IsEdit;

    /// <summary>Worked out as the product is typed: "Adds 3 packs and 4 tablets as Opening stock."
    /// changes as the boxes are filled in.</summary>
    public string OpeningStockHint
    {
        // Without packs, the number counts the chosen unit. With packs, the number counts smallest
        // units and Describe words it in packs. Text that does not parse, or a value of zero or
        // less, falls back to the prompt. Passing 2M forces the plural form, so Piece reads "In
        // pieces. Leave empty for none."
        get
        {
            var packs = HasPacks ? TypedPacks : null;
            if (packs == null)
            {
                return !ProductRules.TryParseOpeningStock(OpeningStockText, out var plain) || plain <= 0
                    ? "In " + Plural(Unit, 2M) + ". Leave empty for none."
                    : $"Adds {ProductRules.FormatAmount(plain)} {Plural(Unit, plain)} as Opening stock.";
            }
            return !ProductRules.TryParseOpeningStock(OpeningStockText, out var smallest) || smallest <= 0
                ? "In " + PackSizes.Plural(packs.Smallest.Name) + ". Leave empty for none."
                : "Adds " + packs.Describe(smallest) + " as Opening stock.";
        }
    }

    /// <summary>"In stock: 540 pieces" while there are no packs, described in packs once there are:
    /// "3 packs and 4 tablets".</summary>
    public string StockText => _savedPacks is { } packs
        ? "In stock: " + packs.Describe(Stock)
        : "In stock: " + ProductRules.FormatAmount(Stock) + " " + Plural(Unit, Stock);

    /// <summary>Out of stock or low, in edit. Null when neither.</summary>
    public string? StockBadge =>
        IsEdit && Stock <= 0 ? "Out of stock"
        : IsEdit && StockLevel is { } level && Stock <= level ? "Low stock"
        : null;

    public bool StockIsOut => Stock <= 0;

    public string NameHint => "As it should appear on the receipt";
    /// <summary>
    /// The store barcode is checked first, so a generated code keeps its own hint even after packs
    /// are typed. After that come the box hints, which depend on whether strips apply, and finally
    /// the maker hint.
    /// </summary>
    public string BarcodeHint =>
        IsStoreBarcode ? (IsEdit ? StoreHint : NewStoreHint)
        : HasPacks ? (!HasStrips ? "The barcode on the box. A scan adds 1 box."
                                  : "The barcode on the box. A scan adds 1 strip; type tablets for more.")
        : MakerHint;

    /// <summary>"Box barcode" once packs apply, "Barcode" before, so the box's own and the medicine's
    /// are never both called just "barcode".</summary>
    public string BarcodeLabel => HasPacks ? "Box barcode" : "Barcode";

    /// <summary>
    /// Shown only when adding, since Edit returns an empty string.
    /// </summary>
    public string UnitHint => IsEdit ? string.Empty : "Default: Piece";
    public string PriceHint => "Price charged at Billing";
    public string CostHint => "What you paid. Not shown to customers.";
    public string LowStockHint => "Shows Low stock at or below this. Leave empty for no warning.";

    /// <summary>
    /// Every ProductUnit value, ordered by numeric value, for the unit picker.
    /// </summary>
    public IReadOnlyList<ProductUnit> Units { get; } = Enum.GetValues<ProductUnit>();

    public ObservableCollection<CategoryInfo> Categories { get; }

    /// <summary>Non-null only for a barcode that did not come from the store's counter and differs
    /// from the trusted one, as Core words it.</summary>
    public string? BarcodeWarning => IsStoreBarcode ? null : ProductRules.BarcodeWarning(Barcode, _trustedBarcode);

    /// <summary>
    /// True only while the field equals the store code exactly. Editing the field makes it false,
    /// but StoreBarcode stays set, so typing the code back makes it true again.
    /// </summary>
    public bool IsStoreBarcode => StoreBarcode != null && Barcode == StoreBarcode;

    /// <summary>
    /// These three are fixed at construction; Subtitle shows the product's name as it was loaded.
    /// </summary>
    public string Title { get; }
    public string Subtitle { get; }
    public string SaveLabel { get; }

    /// <summary>The saved product, or null when the manager gave up on it.</summary>
    public event Action<Product?>? Closed;

    /// <summary>The view focuses the named field, for a save Core turned back.</summary>
    public event Action<ProductField>? FocusRequested;

    /// <summary>A barcode the scanner read for this form. Ignored while the store's own code is in the
    /// field, because replacing the store code would lose the exact thing this screen exists to save.
    /// After taking it, focus moves on to Category.</summary>
    public void OnScanned(string code)
    {
        if (IsStoreBarcode)
        {
            return;
        }
        UseScannedBarcode(code);
        FocusRequested?.Invoke(ProductField.Category);
    }

    /// <summary>The scanned code in Barcode. The trusted barcode follows it: this is the maker's
    /// barcode arriving, so <see cref="BarcodeWarning"/> has nothing to warn about for it.</summary>
    public void UseScannedBarcode(string code)
    {
        // The code is trimmed before it is stored and trusted, so whitespace around it never
        // reaches the warning comparison.
        Barcode = code.Trim();
        // Clearing StoreBarcode means a scanned code always counts as a maker barcode, even when
        // it matches the store code.
        StoreBarcode = null;
        _trustedBarcode = Barcode;
        BarcodeError = null;
        // Raised by hand because the Barcode setter already notified BarcodeWarning before
        // _trustedBarcode changed, and changing that field on its own notifies nothing.
        OnPropertyChanged(nameof(BarcodeWarning));
    }

    /// <summary>
    /// Generates only into an empty or whitespace field, so a typed or scanned barcode is never
    /// overwritten.
    /// </summary>
    private bool CanGenerate() => !IsBusy && string.IsNullOrWhiteSpace(Barcode);

    /// <summary>Not the maker's barcode: a store barcode is this shop's Code 128 sequence.
    /// <c>StoreBarcode</c> is how Save tells the two apart.</summary>
    [RelayCommand(CanExecute = nameof(CanGenerate))]
    private async Task GenerateBarcodeAsync()
    {
        // If generation throws, finally still clears IsBusy, the field is left as it was, and the
        // exception passes to the caller.
        IsBusy = true;
        try
        {
            var code = await _catalog.GenerateStoreBarcodeAsync();
            // StoreBarcode is set before Barcode, so when Barcode raises IsStoreBarcode and the
            // hint, both already see the store code.
            StoreBarcode = code;
            Barcode = code;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private bool CanSave() => !IsBusy;

    [RelayCommand(CanExecute = nameof(CanSave))]
    private async Task SaveAsync()
    {
        // Disables Save and Generate until the catalog answers. A message left by an earlier
        // conflict is cleared before the new attempt.
        IsBusy = true;
        FormError = null;
        try
        {
            // Amounts and counts are sent as the raw texts in the boxes, and the form keeps no
            // parsed numbers. Opening stock is blanked when editing, whatever was typed.
            var draft = new ProductDraft
            {
                Name = Name,
                Barcode = Barcode,
                StoreBarcode = StoreBarcode,
                TrustedBarcode = _trustedBarcode,
                CategoryId = CategoryId,
                Unit = Unit,
                PriceText = PriceText,
                CostText = CostText,
                LowStockText = LowStockText,
                TrackExpiry = TrackExpiry,
                OpeningStockText = IsEdit ? string.Empty : OpeningStockText,
                // Packs only while the Units tab shows and something is typed on it.
                Packs = HasPacks ? PackDraftNow() : null,
                GenericNameText = GenericNameText,
                RackText = RackText,
            };
            // Sends _id, which is null when adding, with the row version that was loaded. Saved
            // closes the form with the product, Invalid spreads the errors over the boxes, and
            // Conflict shows one message while keeping everything typed. Any other result leaves
            // the form unchanged.
            switch (await _catalog.SaveAsync(draft, _id, _rowVersion))
            {
                case SaveProductResult.Saved saved:
                    Closed?.Invoke(saved.Product);
                    break;
                case SaveProductResult.Invalid invalid:
                    ShowErrors(invalid.Errors);
                    break;
                case SaveProductResult.Conflict conflict:
                    FormError = conflict.Message;
                    break;
            }
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Closes without saving anything; no catalog call is made.
    /// </summary>
    [RelayCommand]
    private void Cancel() => Closed?.Invoke(null);

    /// <summary>
    /// Every error box is overwritten, so a box with no entry in this result is cleared even if it
    /// showed an error before.
    /// </summary>
    private void ShowErrors(IReadOnlyDictionary<ProductField, string> errors)
    {
        NameError = errors.GetValueOrDefault(ProductField.Name);
        BarcodeError = errors.GetValueOrDefault(ProductField.Barcode);
        CategoryError = errors.GetValueOrDefault(ProductField.Category);
        PriceError = errors.GetValueOrDefault(ProductField.Price);
        CostError = errors.GetValueOrDefault(ProductField.Cost);
        LowStockError = errors.GetValueOrDefault(ProductField.LowStockLevel);
        OpeningStockError = errors.GetValueOrDefault(ProductField.OpeningStock);
        GenericNameError = errors.GetValueOrDefault(ProductField.GenericName);
        RackError = errors.GetValueOrDefault(ProductField.RackLocation);

        // The packs layout: Core's error goes on the strips box while strips apply; otherwise the
        // box that holds the per-box count asks for it.
        var layoutError = errors.GetValueOrDefault(ProductField.PackPerBox);
        // The layout error is reworded whenever it goes on a box that holds the per-box count.
        // With 30 and 1 typed, the reworded text goes on the strips box. With 1 and 30, it goes on
        // the per-strip box. With strips, Core's own text stays on the strips box, and the
        // per-strip box gets its own wording only when PerStrip is reported.
        var boxesHint = layoutError == null ? null : "Enter how many " + SmallestPlural + " the box holds: 2 to 1,000";
        StripsError = HasStrips ? layoutError : (BoxCountInFirst ? boxesHint : null);
        PerStripError = HasStrips
            ? (errors.ContainsKey(ProductField.PackPerStrip) ? "Enter how many " + SmallestPlural + " a strip holds: 2 to 1,000" : null)
            : (BoxCountInFirst ? null : boxesHint);
        BoxPriceError = errors.GetValueOrDefault(ProductField.PackBoxPrice);
        TabletPriceError = errors.GetValueOrDefault(ProductField.PackTabletPrice);
        BoxBarcodeError = errors.GetValueOrDefault(ProductField.PackBoxBarcode);
        StripBarcodeError = errors.GetValueOrDefault(ProductField.PackStripBarcode);

        // A problem the user cannot have seen (on the other tab) must not sit unreported: switch
        // to whichever tab holds the first problem, and put the cursor there.
        if (errors.Count > 0)
        {
            // ProductField values compare in declaration order, so that order decides which box
            // gets the tab switch and the focus.
            var first = errors.Keys.Min();
            // Fields from Packs on live on the Units tab, the box barcode excepted.
            IsUnitsTab = first >= ProductField.PackPerBox && first != ProductField.PackBoxBarcode;
            FocusRequested?.Invoke(first);
        }
    }

    // Display text, never stored. Singular only when the quantity is exactly 1.
    internal static string Plural(ProductUnit unit, decimal qty) => unit switch
    {
        ProductUnit.Piece => qty == 1 ? "piece" : "pieces",
        ProductUnit.Pack => qty == 1 ? "pack" : "packs",
        ProductUnit.Dozen => "dozen",
        ProductUnit.Kg => "kg",
        _ => qty == 1 ? "litre" : "litres",
    };

    /// <summary>
    /// Returns the enum member name unchanged, with no singular or plural handling.
    /// </summary>
    public static string UnitName(ProductUnit unit) => unit.ToString();

    /// <summary>
    /// Uses the invariant culture. In Add the name may still be empty, giving "Add product: ".
    /// </summary>
    public override string ToString() => string.Create(CultureInfo.InvariantCulture, $"{Title}: {Name}");
}
