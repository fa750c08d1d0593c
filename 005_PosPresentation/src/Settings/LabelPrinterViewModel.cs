/*
 * Keeps one counter's label-printer form in step with the last saved settings. LoadAsync fetches
 * the saved settings, the store name and the installed printers, then Reset copies the saved
 * values into the observable fields. Every field change calls Changed, and IsDirty compares the
 * form against _saved. The flags _resetting and _refreshing change what the printer-selection
 * handler does, so restoring or re-listing printers never overwrites the saved language. Saving
 * needs a selected printer, while a test print sends the current unsaved values and then re-lists
 * printers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pos.Core.Sales;
using Pos.Core.Settings;

namespace Pos.Presentation.Settings;

/// <summary>
/// One counter's label printer. Loads the saved printer + size + options, lists the
/// installed printers with their live state, and saves with immediate validation — you
/// can't save without choosing a printer, and the message says why.
/// </summary>
public sealed partial class LabelPrinterViewModel : SettingsFormViewModel
{
    /// <summary>
    /// Every read, save and test print goes through this one setup object.
    /// </summary>
    private readonly ILabelPrinterSetup setup;
    private readonly string counterName;
    /// <summary>
    /// Both SaveCoreAsync and PrintTestAsync put this text in PrinterError when no printer is
    /// selected.
    /// </summary>
    public const string ChoosePrinter = "Choose the label printer";

    public LabelPrinterViewModel(ILabelPrinterSetup setup, string counterName)
    {
        this.setup = setup;
        this.counterName = counterName;
    }

    /// <summary>
    /// Heading naming the counter. The settings are per counter, so the heading has to
    /// say which one this is.
    /// </summary>
    public string CounterName => counterName;

    /// <summary>
    /// Labels aren't shared across counters, so each counter picks its own; this sentence
    /// says so and names the counter.
    /// </summary>
    public string SaveNote => "Saved for " + counterName + " only. Other counters keep their own label printer.";

    /// <summary>What was last saved — the baseline for unsaved-changes detection.</summary>
    private LabelPrinterSettings? _saved;

    /// <summary>
    /// Load and refresh replace this list as a whole instead of editing it in place.
    /// </summary>
    [ObservableProperty]
    private IReadOnlyList<PrinterOption> _printers = [];

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(PrintTestCommand))]
    private PrinterOption? _selectedPrinter;

    /// <summary>
    /// The "50x30" default matches the fallback in Reset; changing the id also re-raises Size and
    /// PreviewSizeText.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Size), nameof(PreviewSizeText))] private string _sizeId = LabelSizes.DefaultId;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PreviewStore))] private bool _showStoreName = true;
    [ObservableProperty] private string? _printerError;

    /// <summary>
    /// The business name printed above the product, loaded with the form. When blank, the
    /// preview shows no store name.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PreviewStore))] private string _storeName = string.Empty;

    /// <summary>
    /// Holds the enum default until Reset sets it from the saved settings, falling back to Tspl.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsTspl), nameof(IsZpl))] private LabelLanguage _language;
    /// <summary>
    /// Offsets are in millimetres; Nudge keeps them between -3 and 3.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(OffsetXText))] private decimal _offsetXMm;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(OffsetYText))] private decimal _offsetYMm;

    public IReadOnlyList<LabelSize> Sizes => LabelSizes.All;
    public bool IsTspl => Language == LabelLanguage.Tspl;
    public bool IsZpl => Language == LabelLanguage.Zpl;
    public string OffsetXText => LabelRules.FormatOffset(OffsetXMm);
    public string OffsetYText => LabelRules.FormatOffset(OffsetYMm);

    /// <summary>
    /// Builds settings from the form's current values. Before any load, _saved is null, so the
    /// counter id is 0.
    /// </summary>
    private LabelPrinterSettings Current(PrinterOption printer) => new(
        _saved?.CounterId ?? 0, counterName, printer.Name, SizeId, ShowStoreName, Language, OffsetXMm, OffsetYMm);

    /// <summary>
    /// The size currently chosen on the form, not the one last saved.
    /// </summary>
    public LabelSize Size => LabelSizes.Find(SizeId);
    public string PreviewSizeText => Size.Label + " · shown 1.4×";

    /// <summary>The store name on the sample label, or <c>null</c> when the toggle is off.</summary>
    public string? PreviewStore => ShowStoreName && StoreName.Length > 0 ? StoreName : null;

    /// <summary>
    /// The sample label the preview shows.
    /// </summary>
    public LabelPreviewContent PreviewLabel { get; } = new("Cotton T-Shirt, Large", "POS00000125", "Rs 1,450");

    /// <summary>
    /// True once loaded when any field on the form differs from what was last saved,
    /// the chosen printer included.
    /// </summary>
    public override bool IsDirty => _saved is not null && (
        SelectedPrinter?.Name != _saved.PrinterName
        || SizeId != _saved.SizeId
        || ShowStoreName != _saved.ShowStoreName
        || Language != _saved.Language
        || OffsetXMm != _saved.OffsetXMm
        || OffsetYMm != _saved.OffsetYMm);

    /// <summary>
    /// LoadError is cleared first so an earlier failure doesn't linger after a successful retry.
    /// </summary>
    public override async Task LoadAsync()
    {
        LoadError = null;
        try
        {
            var saved = await setup.GetAsync();
            _saved = saved;
            // Loaded here rather than at construction: this is where the rest of the
            // page's data arrives.
            StoreName = await setup.StoreNameAsync();
            // Each installed printer is wrapped as a PrinterOption carrying its name, port label
            // and live state.
            var printers = (await setup.ListPrintersAsync())
                .Select(p => new PrinterOption(p.Name, p.PortLabel, p.State))
                .ToList();
            // A printer saved earlier but since unplugged still gets selected, so the page
            // reports that instead of silently dropping the choice.
            if (saved.PrinterName is { } name && printers.All(o => o.Name != name))
            {
                // The missing printer has an empty port label and is marked Offline; it goes first
                // in the list.
                printers.Insert(0, new PrinterOption(name, string.Empty, PrinterState.Offline));
            }
            Printers = printers;
            // Reset has to run after Printers is assigned, because it finds the saved printer by
            // name in this list.
            Reset();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // On failure, the fields and _saved keep whatever they held before; only the error
            // text changes.
            LoadError = LoadFailed;
        }
    }

    // Set while Reset restores the saved values, so selecting the saved printer doesn't
    // overwrite the saved language.
    private bool _resetting;

    // Set while a refresh reselects the printer, so the selection handler stays quiet.
    private bool _refreshing;

    /// <summary>
    /// Re-enumerates. The dropdown holds whatever was enumerable when the page loaded —
    /// open it twice and an unplugged printer still lists as Ready the second time.
    /// </summary>
    /// <remarks>
    /// Does nothing while the page is busy.
    /// </remarks>
    [RelayCommand]
    public async Task RefreshPrintersAsync()
    {
        // Also nothing until the page has loaded: the saved settings arrive there.
        if (IsBusy || _saved is null)
        {
            return;
        }
        try
        {
            var installed = await setup.ListPrintersAsync();
            // Merge receives the newly listed printers, the current list, the current selection
            // and the saved name, and hands back through selection the option to show as selected.
            Printers = PrinterOption.Merge(
                installed.Select(p => new PrinterOption(p.Name, p.PortLabel, p.State)),
                Printers,
                SelectedPrinter?.Name,
                _saved.PrinterName,
                out var selection);

            // Runs with the handler suppressed so reselecting doesn't change the language
            // or mark the form as changed.
            _refreshing = true;
            SelectedPrinter = selection;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // The page keeps what it had.
        }
        finally
        {
            // The flag is cleared in finally, so a failed listing can't leave the selection
            // handler switched off.
            _refreshing = false;
        }
    }

    /// <summary>
    /// The order matters: _resetting is set before SelectedPrinter changes, so the handler doesn't
    /// pick a language from the printer name, and Language is then set from the saved value. Each
    /// assignment still calls Changed.
    /// </summary>
    protected override void Reset()
    {
        _resetting = true;
        SelectedPrinter = Printers.FirstOrDefault(p => p.Name == _saved?.PrinterName);
        SizeId = _saved?.SizeId ?? LabelSizes.DefaultId;
        ShowStoreName = _saved?.ShowStoreName ?? true;
        Language = _saved?.Language ?? LabelLanguage.Tspl;
        OffsetXMm = _saved?.OffsetXMm ?? 0;
        OffsetYMm = _saved?.OffsetYMm ?? 0;
        PrinterError = null;
        _resetting = false;
    }

    [RelayCommand]
    private void ChooseLanguage(LabelLanguage language) => Language = language;

    [RelayCommand]
    private void Nudge(string which)
    {
        // Half-millimetre steps, kept within three millimetres either way.
        var step = which.EndsWith('-') ? -LabelRules.OffsetStep : LabelRules.OffsetStep;
        if (which.StartsWith('x'))
        {
            OffsetXMm = Math.Clamp(OffsetXMm + step, LabelRules.OffsetMin, LabelRules.OffsetMax);
        }
        else
        {
            OffsetYMm = Math.Clamp(OffsetYMm + step, LabelRules.OffsetMin, LabelRules.OffsetMax);
        }
    }

    [RelayCommand]
    private void ChooseSize(string id)
    {
        // An id that isn't among the known sizes is ignored, and the form keeps its current size.
        if (LabelSizes.All.Any(s => s.Id == id))
        {
            SizeId = id;
        }
    }

    protected override async Task SaveCoreAsync()
    {
        // Without a printer nothing is saved. The error shows beside the printer field, and the
        // general message is cleared.
        if (SelectedPrinter is not { } printer)
        {
            PrinterError = ChoosePrinter;
            MessageIsError = true;
            Message = null;
            return;
        }

        var settings = Current(printer);
        await setup.SaveAsync(settings);
        // The baseline moves only after SaveAsync returns, so IsDirty becomes false. If the save
        // throws, the old baseline stays.
        _saved = settings;
        // Size is read from the form; it is the same size just saved.
        Saved($"Saved. Labels on {counterName} print on “{printer.Name}”, {Size.Label} by default.");
    }

    /// <summary>
    /// Only IsBusy gates the command; a missing printer is reported inside PrintTestAsync instead.
    /// </summary>
    private bool CanPrintTest() => !IsBusy;

    [RelayCommand(CanExecute = nameof(CanPrintTest))]
    private async Task PrintTestAsync()
    {
        if (SelectedPrinter is not { } printer)
        {
            PrinterError = ChoosePrinter;
            return;
        }
        // Marking the page busy disables the command through BusyChanged while the print is in
        // progress.
        IsBusy = true;
        try
        {
            // Prints what the form says *now*, not what was saved: the test label has to
            // be checkable before committing settings the user is still second-guessing.
            await setup.PrintTestAsync(Current(printer));
            MessageIsError = false;
            Message = $"Test label sent to “{printer.Name}”. Check that it sits inside the label and the barcode scans.";
            // Released first: the refresh does nothing while the page is busy.
            IsBusy = false;
            // Re-listing printers after the print lets a printer that went offline show its new
            // state.
            await RefreshPrintersAsync();
        }
        catch (ReceiptPrinterException ex)
        {
            MessageIsError = true;
            Message = ex.Message;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            MessageIsError = true;
            Message = $"The test label didn't print: {ex.Message}";
        }
        finally
        {
            // On success IsBusy is already false; this resets it when the print throws.
            IsBusy = false;
        }
    }

    /// <summary>
    /// Re-queries CanPrintTest whenever the busy state flips.
    /// </summary>
    protected override void BusyChanged() => PrintTestCommand.NotifyCanExecuteChanged();

    // Choosing a printer clears its error and picks the language its name suggests;
    // a reset keeps the saved language, and a refresh skips all of this.
    partial void OnSelectedPrinterChanged(PrinterOption? value)
    {
        // Refresh sets SelectedPrinter only to reselect, so it must not clear errors, change the
        // language or call Changed.
        if (_refreshing)
        {
            return;
        }
        PrinterError = null;
        if (!_resetting && value is not null)
        {
            // A printer chosen by the user sets the language from LabelRules' reading of its name;
            // null selections leave the language alone.
            Language = LabelRules.LanguageFor(value.Name);
        }
        // Changed runs even during Reset, like the other property handlers.
        Changed();
    }

    /// <summary>
    /// Each remaining field reports changes the same way, so IsDirty is re-evaluated after any
    /// edit.
    /// </summary>
    partial void OnSizeIdChanged(string value) => Changed();
    partial void OnShowStoreNameChanged(bool value) => Changed();
    partial void OnLanguageChanged(LabelLanguage value) => Changed();
    partial void OnOffsetXMmChanged(decimal value) => Changed();
    partial void OnOffsetYMmChanged(decimal value) => Changed();
}

/// <summary>
/// The sample label: product name, barcode and price.
/// </summary>
public sealed record LabelPreviewContent(string Name, string Barcode, string Price);
