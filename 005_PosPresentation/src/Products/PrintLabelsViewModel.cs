/*
 * A view model that loads the saved label printer settings, the shop name and the installed
 * printers once, then derives every caption, error and preview value from the selected printer,
 * size and typed quantity. Generated property notifications keep those derived values current in
 * the view. Print submits at once, or opens a confirm step above 100 labels, and Confirm submits
 * from there. Submit and Cancel end the screen by calling the close callback once, with a built
 * request or with null.
 */
using System.Collections.Generic;
using Pos.Core.Billing;
using Pos.Core.Catalog;
using Pos.Core.Labels;
using Pos.Core.Sales;
using Pos.Core.Settings;
using Pos.Presentation.Settings;
using Pos.Presentation.Shell;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Pos.Presentation.Products;
/// <summary>
/// Print labels for one product: a form with a live preview, gated
/// by a confirm dialog above 100 labels.
///
/// The close callback receives the request — the confirmed quantity included —
/// or <c>null</c> on cancel, so the caller prints exactly what was confirmed.
/// </summary>
public sealed partial class PrintLabelsViewModel : ObservableObject
{
    /// <summary>
    /// Supplies the saved settings, the shop name and the printer list during loading.
    /// </summary>
    private readonly ILabelPrinterSetup _setup;
    private readonly Action<LabelPrintRequest?> _close;
    /// <summary>
    /// Stays null until loading reads the saved settings; BuildRequest then treats every printer as
    /// new.
    /// </summary>
    private LabelPrinterSettings? _saved;
    /// <summary>
    /// Empty means no shop name is known, so the preview and the request leave it out whatever
    /// ShowStoreName says.
    /// </summary>
    private string _storeName = string.Empty;

    /// <summary>
    /// Private so that instances come only from OpenAsync, which runs LoadAsync before the caller
    /// gets the instance.
    /// </summary>
    private PrintLabelsViewModel(ILabelPrinterSetup setup, ProductListItem product, Action<LabelPrintRequest?> close)
    {
        _setup = setup;
        _close = close;
        Product = product;
        // Built once from the product and never rebuilt; a missing barcode is shown as an empty
        // string.
        PreviewLabel = new LabelPreviewContent(product.Name, product.Barcode ?? "", "Rs " + Money.Format(product.Price));
    }

    public static readonly IReadOnlyList<ShortcutHint> FormKeys =
    [
        new(["Tab"], "Next field"),
        new(["Ctrl", "P"], "Print"),
        new(["Esc"], "Cancel"),
    ];

    /// <summary>
    /// Swapped in through Shortcuts while the confirm dialog is open; there Ctrl+P confirms instead
    /// of printing.
    /// </summary>
    public static readonly IReadOnlyList<ShortcutHint> ConfirmKeys =
    [
        new(["Ctrl", "P"], "Confirm"),
        new(["Esc"], "Cancel"),
    ];

    // ---- opening ---------------------------------------------------------

    /// <summary>
    /// Opens the screen for one product: the printers found on this machine,
    /// with the saved printer and size where they are still installed.
    /// </summary>
    public static async Task<PrintLabelsViewModel> OpenAsync(ILabelPrinterSetup setup, ProductListItem product, Action<LabelPrintRequest?> close)
    {
        // LoadAsync catches its failures and sets LoadError, so the caller still gets a screen and
        // should check LoadError.
        var vm = new PrintLabelsViewModel(setup, product, close);
        await vm.LoadAsync();
        return vm;
    }

    /// <summary>The product being printed (name, barcode, price).</summary>
    public ProductListItem Product { get; }

    /// <summary>"8901063291015 · Code 128 · Rs 75.00", the dialog's header.</summary>
    public string ProductLine => Product.Barcode + " · Code 128 · Rs " + Money.Format(Product.Price);

    // ---- size and printer -----------------------------------------------

    /// <summary>The label sizes, for the segmented control.</summary>
    public IReadOnlyList<LabelSize> Sizes => LabelSizes.All;

    /// <summary>The quick-pick quantities.</summary>
    public IReadOnlyList<int> Presets => LabelQuantity.Presets;

    /// <summary>The quick-pick quantities, each marked when it matches the typed count.</summary>
    public IReadOnlyList<LabelPreset> PresetItems =>
        LabelQuantity.Presets.Select(n => new LabelPreset(n, LabelQuantity.Format(n), Count == n)).ToList();

    /// <summary>The key hints for the form, or for the confirm dialog while it is open.</summary>
    public IReadOnlyList<ShortcutHint> Shortcuts => IsConfirmOpen ? ConfirmKeys : FormKeys;

    /// <summary>
    /// Choosing or clearing a printer re-evaluates whether the Print command is enabled and which
    /// printer message shows.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(PrintCommand)), NotifyPropertyChangedFor(nameof(CanPrint), nameof(PrinterText))]
    private PrinterOption? _selectedPrinter;

    [ObservableProperty]
    private IReadOnlyList<PrinterOption> _printers = [];

    /// <summary>
    /// Stays "50x30" until loading applies the saved size; Size resolves the id through
    /// LabelSizes.Find.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Size), nameof(PreviewSizeText))]
    private string _sizeId = "50x30";

    /// <summary>The quantity as typed.</summary>
    [ObservableProperty,
     NotifyPropertyChangedFor(nameof(Count), nameof(QuantityError), nameof(HasQuantityError), nameof(CanPrint), nameof(PrintText), nameof(SummaryText), nameof(SummarySub), nameof(ConfirmTitle), nameof(CountDisplay), nameof(PresetItems)),
     NotifyCanExecuteChangedFor(nameof(PrintCommand))]
    private string _quantityText = "1";

    /// <summary>Whether the shop name is printed above the barcode. A soft preference.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PreviewStore))]
    private bool _showStoreName = true;

    /// <summary>
    /// Opening or closing the confirm step also swaps the key hints shown.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Shortcuts))]
    private bool _isConfirmOpen;

    /// <summary>Set when the screen could not read the machine's printers or saved settings.</summary>
    [ObservableProperty]
    private string? _loadError;

    /// <summary>
    /// PrinterText reads Printers.Count when nothing is selected, so an empty list must switch its
    /// message to the no-printers text.
    /// </summary>
    partial void OnPrintersChanged(IReadOnlyList<PrinterOption> value) => OnPropertyChanged(nameof(PrinterText));

    /// <summary>The size by id, for anything that needs the label's size.</summary>
    public LabelSize Size => LabelSizes.Find(SizeId);

    /// <summary>"50 × 30 mm · shown 1.4×" for the preview's header.</summary>
    public string PreviewSizeText => Size.Label + " · shown 1.4×";

    /// <summary>The shop name shown above the barcode, or <c>null</c> when hidden.</summary>
    public string? PreviewStore => ShowStoreName && _storeName.Length > 0 ? _storeName : null;

    public LabelPreviewContent PreviewLabel { get; }

    /// <summary>
    /// The quantity as a number, or <c>null</c> when the box is empty or not one.
    /// The Print button and the confirm title both read this, so what the clerk
    /// reads is always what will print.
    /// </summary>
    public int? Count => LabelQuantity.TryParse(QuantityText, out var n, out _) ? n : null;

    /// <summary>The reason the quantity cannot print, or <c>null</c>.</summary>
    public string? QuantityError => LabelQuantity.TryParse(QuantityText, out _, out var error) ? null : error;

    /// <summary>
    /// True for an empty box as well as for an invalid number, since both make TryParse fail.
    /// </summary>
    public bool HasQuantityError => QuantityError != null;

    /// <summary>The quantity as grouped digits ("5,000"), shown on the printing overlay.</summary>
    public string CountDisplay => Count is { } n ? LabelQuantity.Format(n) : "";

    /// <summary>The summary-row value the screen renders: "10" or "None yet".</summary>
    public string SummaryText => Count is { } n ? LabelQuantity.Format(n) : "None yet";

    public string SummarySub => "All identical · " + Product.Barcode;

    /// <summary>
    /// Receives null when the quantity is invalid, so the button text follows the same parse as
    /// CanPrint.
    /// </summary>
    public string PrintText => LabelQuantity.PrintButton(Count);

    /// <summary>"Print 5,000 labels?", the confirm dialog's title.</summary>
    public string ConfirmTitle => "Print " + CountDisplay + " labels?";

    /// <summary>Why the label cannot print yet, or <c>null</c>.</summary>
    public string? PrinterText => SelectedPrinter is not { } p
        ? (Printers.Count == 0 ? "No printers are installed on this PC. Install the label printer's Windows driver first." : "Choose the label printer.")
        : (p.State == PrinterState.Ready ? null : $"\"{p.Name}\" is {p.StatusText.ToLowerInvariant()}. Check it before printing.");

    /// <summary>
    /// The Print command's CanExecute; it needs a printer but not a ready one, so an offline
    /// printer only shows a warning.
    /// </summary>
    public bool CanPrint => Count is not null && SelectedPrinter is not null;
    /// <summary>
    /// 100 gives false and 101 gives true; an invalid quantity has no Count, so it is never large.
    /// </summary>
    public bool IsLarge => Count is > 100;

    // ---- loading ---------------------------------------------------------

    private async Task LoadAsync()
    {
        try
        {
            // The saved settings are read first because the selection below matches against their
            // printer name.
            _saved = await _setup.GetAsync();
            _storeName = await _setup.StoreNameAsync();

            var printers = await _setup.ListPrintersAsync();
            var options = System.Linq.Enumerable.ToList(
                System.Linq.Enumerable.Select(printers, p => new PrinterOption(p.Name, p.PortLabel, p.State)));
            // Assigning the list fires OnPrintersChanged, which refreshes PrinterText before any
            // selection is made.
            Printers = options;

            // The saved printer when it is still installed, else none.
            SelectedPrinter = options.FirstOrDefault(p => p.Name == _saved.PrinterName);
            // Applied after the printer list, so a failure while listing printers leaves the
            // defaults of "50x30" and showing the shop name.
            SizeId = _saved.SizeId;
            ShowStoreName = _saved.ShowStoreName;
            // _storeName is a plain field, and ShowStoreName raises no change event when the saved
            // value is the same as the default, so the preview is refreshed here by hand.
            OnPropertyChanged(nameof(PreviewStore));
            OnPropertyChanged(nameof(PrinterText));
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Labels are not a selling path; the screen says what happened.
            LoadError = "The label printer settings couldn't be read. Close this and try again.";
        }
    }

    // ---- actions ---------------------------------------------------------

    [RelayCommand]
    private void ChoosePreset(int count) => QuantityText = count.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// The same guards run inside Print, so a call made from a key binding while printing is not
    /// possible does nothing.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanPrint))]
    private void Print()
    {
        if (!CanPrint) return;
        // Pressing Ctrl+P while the dialog is open confirms it rather than opening it again.
        if (IsConfirmOpen) { Confirm(); return; }

        // More than 100 labels asks for a confirm first.
        if (IsLarge) { IsConfirmOpen = true; return; }
        // Runs only for 1 to 100 labels; for example, 10 labels submit with no dialog.
        Submit();
    }

    [RelayCommand]
    private void Confirm()
    {
        // Checks CanPrint again, so a quantity or printer that became invalid while the dialog was
        // open submits nothing.
        if (!IsConfirmOpen || !CanPrint) return;
        IsConfirmOpen = false;
        Submit();
    }

    [RelayCommand]
    private void Cancel()
    {
        // Esc first closes only the confirm dialog; a second Esc closes the screen with null.
        if (IsConfirmOpen) { IsConfirmOpen = false; return; }
        _close.Invoke(null);
    }

    [RelayCommand]
    private void CancelConfirm() => IsConfirmOpen = false;

    /// <summary>The request for what is on screen now, or <c>null</c> when it cannot print.</summary>
    public LabelPrintRequest? BuildRequest()
    {
        // A product without a barcode gives null, so Submit does not call the close callback and
        // the screen stays open.
        if (Count is not { } count || SelectedPrinter is not { } printer || Product.Barcode is not { Length: > 0 } barcode)
            return null;

        // Back with the saved printer → its stored language and offsets.
        // A different printer resets to that printer's rule instead.
        var keepsSaved = _saved is not null && printer.Name == _saved.PrinterName;

        // The offsets are 0 and the language comes from LabelRules when the printer differs from
        // the saved one; for the saved printer, all three come from the saved settings.
        return new LabelPrintRequest(
            Product.Id, Product.Name, barcode, Product.Price,
            printer.Name, Size, ShowStoreName && _storeName.Length > 0 ? _storeName : null,
            keepsSaved ? _saved!.Language : LabelRules.LanguageFor(printer.Name),
            keepsSaved ? _saved!.OffsetXMm : 0,
            keepsSaved ? _saved!.OffsetYMm : 0,
            count);
    }

    private void Submit()
    {
        // Called only from Print and Confirm, so the callback receives exactly the count those
        // steps checked.
        if (BuildRequest() is { } request) _close.Invoke(request);
    }
}
