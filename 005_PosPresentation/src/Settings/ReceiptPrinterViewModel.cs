/*
 * Edits one counter's receipt-printer choice, paper width and print method against the copy last
 * read from or written to the store through IReceiptPrinterSetup. LoadAsync must run first: it
 * fills _saved, the branding and the printer list, then Reset copies _saved into the editable
 * properties. IsDirty compares those properties with _saved, and SaveAsync replaces _saved once
 * the store accepts the new values. IsBusy blocks saving and test printing while either call is
 * running, and _refreshing keeps a list refresh from clearing the messages shown to the user.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using Pos.Core.Sales;
using Pos.Core.Settings;

namespace Pos.Presentation.Settings;

/// <summary>
/// Which thermal receipt printer the <b>current counter</b> prints to — chosen from the
/// Windows printers we can already list, and nothing else: no IP address, no port. Every
/// counter saves its own answer to this question; there is no "store-wide" printer.
/// </summary>
public sealed partial class ReceiptPrinterViewModel : ObservableObject, ISettingsSection
{
    /// <summary>
    /// Shown as PrinterError by both SaveAsync and PrintTestAsync when no printer is selected.
    /// </summary>
    public const string ChoosePrinter = "Choose the receipt printer";

    private readonly IReceiptPrinterSetup _setup;
    /// <summary>
    /// Stays null until GetAsync succeeds, so IsDirty stays false and RefreshPrintersAsync does
    /// nothing before then.
    /// </summary>
    private ReceiptPrinterSettings? _saved;
    /// <summary>
    /// Starts empty so Preview can build lines before LoadAsync has read the branding.
    /// </summary>
    private ReceiptBranding _branding = new([], null, null);

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsDirty)),
     NotifyCanExecuteChangedFor(nameof(SaveCommand), nameof(DiscardCommand), nameof(PrintTestCommand))]
    private PrinterOption? _selectedPrinter;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsDirty), nameof(IsEscPos), nameof(IsDriver)),
     NotifyCanExecuteChangedFor(nameof(SaveCommand), nameof(DiscardCommand))]
    private ReceiptPrintMethod _method;

    [ObservableProperty] private string? _printerError;
    [ObservableProperty] private string? _message;
    [ObservableProperty] private bool _messageIsError;
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SaveCommand), nameof(PrintTestCommand))] private bool _isBusy;
    [ObservableProperty] private string? _loadError;
    /// <summary>
    /// Set only while RefreshPrintersAsync reassigns SelectedPrinter, so OnSelectedPrinterChanged
    /// keeps the current messages.
    /// </summary>
    private bool _refreshing;

    /// <summary>
    /// The counter these printer settings apply to.
    /// </summary>
    public string CounterName { get; }

    public string Description => "The thermal printer connected to this counter (" + CounterName + "). Other counters set their own.";
    public string SaveNote => "Saved for " + CounterName + " only. Other counters keep their own printer.";

    [ObservableProperty] private IReadOnlyList<PrinterOption> _printers = [];
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsDirty), nameof(Is58), nameof(Is80), nameof(PaperLabel), nameof(Preview)),
     NotifyCanExecuteChangedFor(nameof(SaveCommand), nameof(DiscardCommand))]
    private int _paperMm = 80;

    public ReceiptPrinterViewModel(IReceiptPrinterSetup setup, string counterName)
    {
        _setup = setup;
        CounterName = counterName;
    }

    /// <summary>Fired once a save has been confirmed good.</summary>
    public event Action? Saved;

    public bool IsEscPos => Method == ReceiptPrintMethod.EscPos;
    public bool IsDriver => Method == ReceiptPrintMethod.WindowsDriver;
    public bool Is58 => PaperMm == 58;
    public bool Is80 => PaperMm == 80;
    public string PaperLabel => $"{PaperMm} mm paper";

    /// <summary>
    /// Printers are compared by name, so a re-listed option for the same queue does not count as a
    /// change.
    /// </summary>
    public bool IsDirty => _saved is not null
        && (SelectedPrinter?.Name != _saved.PrinterName || PaperMm != _saved.PaperMm || Method != _saved.Method);

    /// <summary>The width in force right now — what the paper control restores to when no change is pending.</summary>
    public int SavedPaperMm => _saved?.PaperMm ?? 80;

    public async Task<bool> SaveChangesAsync()
    {
        await SettingsFormViewModel.SaveOnceAsync(SaveCommand);
        // True only if the save went through. A missing printer sets PrinterError, and a store
        // failure sets MessageIsError, so either returns false.
        return !IsDirty && !MessageIsError && PrinterError is null;
    }

    public void DiscardChanges() => DiscardCommand.Execute(null);

    /// <summary>What the receipt will look like at the chosen paper width.</summary>
    public IReadOnlyList<PreviewLine> Preview => ReceiptPreview.Lines(_branding.Header, PaperMm, _branding.Footer, _branding.Logo);

    public async Task LoadAsync()
    {
        LoadError = null;

        try
        {
            _saved = await _setup.GetAsync();

            _branding = await _setup.BrandingAsync();

            var printers = (await _setup.ListPrintersAsync()).Select(p => new PrinterOption(p.Name, p.PortLabel, p.State)).ToList();
            // _saved is not null here because GetAsync's result was just stored in it.
            var current = _saved.PrinterName;

            // A reading that predates installing a printer, or one whose queue has since been
            // renamed or uninstalled: the Windows listing offers no row for it.
            if (current is not null && printers.All(o => o.Name != current))
            {
                // The placeholder lets Reset find the saved name, so the selection is not blank.
                // It is listed as not accepting jobs.
                printers.Insert(0, new PrinterOption(current, string.Empty, PrinterState.Offline));
            }

            Printers = printers;
            // Reset runs after Printers is assigned because it looks up the saved printer in that
            // list.
            Reset();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            LoadError = "The printer settings couldn't be loaded. Check the connection to the store database.";
        }

        // _branding is a plain field and does not raise change events, so Preview is refreshed
        // here, even after a failed load.
        OnPropertyChanged(nameof(Preview));
    }

    [RelayCommand]
    public async Task RefreshPrintersAsync()
    {
        // Returning while busy matters for PrintTestAsync, which clears IsBusy before calling
        // here.
        if (IsBusy || _saved is null) return;

        try
        {
            var discovered = await _setup.ListPrintersAsync();

            // Re-anchor the choice on the same queue by NAME: by reference, nothing in the
            // fresh list would match and the selection would be lost.
            Printers = PrinterOption.Merge(discovered.Select(p => new PrinterOption(p.Name, p.PortLabel, p.State)), Printers, SelectedPrinter?.Name, _saved.PrinterName, out var keep);

            // Set just before the assignment. The finally block clears it even when the listing
            // call throws before this line runs.
            _refreshing = true;
            SelectedPrinter = keep;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Leave the list as it was; the user asked for a refresh, not a verdict.
        }
        finally
        {
            _refreshing = false;
        }
    }

    partial void OnSelectedPrinterChanged(PrinterOption? value)
    {
        if (_refreshing) return;

        PrinterError = null;
        Message = null;
    }

    private void Reset()
    {
        // A null result leaves no printer selected, and SaveAsync then asks for one.
        SelectedPrinter = Printers.FirstOrDefault(p => p.Name == _saved?.PrinterName);
        PaperMm = _saved?.PaperMm ?? 80;
        Method = _saved?.Method ?? ReceiptPrintMethod.EscPos;
        PrinterError = null;
        // Raised explicitly because when _saved is null the assignments above may not change
        // anything, so they may not notify.
        OnPropertyChanged(nameof(IsDirty));
    }

    [RelayCommand]
    private void ChoosePaper(int mm)
    {
        // Any width other than 58 or 80 is ignored, and the current width and message stay as they
        // are.
        if (mm is not (58 or 80)) return;

        PaperMm = mm;
        Message = null;
    }

    [RelayCommand]
    private void ChooseMethod(ReceiptPrintMethod method)
    {
        Method = method;
        Message = null;
    }

    /// <summary>
    /// Serves SaveCommand and PrintTestCommand, which the IsBusy property re-queries when it
    /// changes.
    /// </summary>
    private bool CanAct() => !IsBusy;

    /// <summary>Saves this counter's printer.</summary>
    [RelayCommand(CanExecute = nameof(CanAct))]
    private async Task SaveAsync()
    {
        var printer = SelectedPrinter;
        if (printer is null)
        {
            PrinterError = ChoosePrinter;
            return;
        }

        IsBusy = true;

        try
        {
            await _setup.SaveAsync(printer.Name, PaperMm, Method);

            // The in-memory copy is rebuilt from the values just sent, so IsDirty turns false
            // without reloading. CounterId is 0 if nothing was loaded.
            _saved = new ReceiptPrinterSettings(_saved?.CounterId ?? 0, CounterName, printer.Name, PaperMm, Method);
            OnPropertyChanged(nameof(IsDirty));

            MessageIsError = false;
            Message = $"Saved. Receipts on {CounterName} print on “{printer.Name}”, {PaperMm} mm{(IsDriver ? ", through the Windows driver" : string.Empty)}.";
            // Raised only after the store call completed without throwing.
            Saved?.Invoke();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            MessageIsError = true;
            Message = "The printer settings couldn't be saved. Check the connection to the store database.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void Discard()
    {
        // Restores the selection, width and method from _saved, so before any load it falls back
        // to no printer, 80 mm and EscPos.
        Reset();
        Message = null;
    }

    [RelayCommand(CanExecute = nameof(CanAct))]
    private async Task PrintTestAsync()
    {
        var printer = SelectedPrinter;
        if (printer is null)
        {
            PrinterError = ChoosePrinter;
            return;
        }

        IsBusy = true;

        try
        {
            await _setup.PrintTestAsync(printer.Name, PaperMm, Method);

            MessageIsError = false;
            Message = "Test receipt sent to “" + printer.Name + "”. Check that the last line fits on one line.";

            // Cleared early because RefreshPrintersAsync returns at once while IsBusy is true.
            IsBusy = false;
            await RefreshPrintersAsync();   // a broken printer shows its state before the user has to find out on a live sale
        }
        catch (ReceiptPrinterException ex)
        {
            MessageIsError = true;
            // This exception type's message is shown as it is. Any other failure gets the prefix
            // added below.
            Message = ex.Message;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            MessageIsError = true;
            Message = "The test receipt didn't print: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }
}
