/*
 * Adapts the billing screen's layout and keyboard to the physical window and passes cashier input
 * to the BillingViewModel. A width change picks a wide or compact preset, writes its sizes into
 * the view's resource dictionary, and then recomputes how many tile rows and bill lines fit the
 * measured areas. The tile row count goes back to the view model as TileLimit. When the
 * DataContext changes, the view subscribes to the new view model's property changes and focus
 * requests. Between Loaded and Unloaded it hooks the window's PreviewKeyDown, so shortcut keys
 * work wherever focus is. Quantity and rupee boxes filter typed characters, commit quantities on
 * Enter, on focus loss or before a + or − step, and reformat amounts while the caret is at the
 * end.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Pos.Presentation.Billing;

namespace Pos.Desktop.Views;

/// <summary>Billing: owns the billing keymap and the spots that must read the
/// physical screen — tile-count auto-fit, line sizing, and scrolling the current
/// scan into view.</summary>
public partial class BillingView : UserControl
{
    /// <summary>
    /// The current view model, null until the DataContext is a BillingViewModel; every handler
    /// returns early or uses ?. while it is null.
    /// </summary>
    private BillingViewModel? _vm;
    /// <summary>
    /// The window whose PreviewKeyDown is hooked, kept so Unloaded removes the handler from the
    /// same window it was added to.
    /// </summary>
    private Window? _window;
    /// <summary>
    /// The last row count chosen by SizeTiles, starting at 5; it seeds TileLimit when a view model
    /// arrives before anything is measured.
    /// </summary>
    private int _tileRows = 5;

    // Room for the next-line box and its gap, subtracted before whole rows are counted.
    private const double NextBoxSpace = 50;
    // Column widths for the wide (>= 1400) and compact presets.
    private const double WideCatalog = 456, CompactCatalog = 420, WidePay = 376, CompactPay = 352;
    /// <summary>
    /// A tile shorter than this makes SizeTiles drop a row, but never below three rows.
    /// </summary>
    private const double MinTileHeight = 112;

    public BillingView()
    {
        InitializeComponent();

        // Every resize reapplies the whole preset from the view's new width.
        SizeChanged += (_, e) => ApplyPreset(e.NewSize.Width);
        DataContextChanged += OnDataContextChanged;
        // The handlers below may run again after Unloaded (late dispatcher posts, midway switch
        // away): resolve the window at the time so a second, null registration can never pile on.
        Loaded += (_, _) =>
        {
            // Resolved on each Loaded rather than once in the constructor, since the view can be
            // unloaded and hosted again.
            _window = Window.GetWindow(this);
            if (_window != null) _window.PreviewKeyDown += OnWindowKeyDown;
            // Queued at Input priority so the focus call runs after Loaded returns rather than
            // during it.
            Dispatcher.BeginInvoke(() => Focus(BillingFocus.Search), System.Windows.Threading.DispatcherPriority.Input);   // the cursor starts in One Box
        };
        Unloaded += (_, _) =>
        {
            if (_window != null) _window.PreviewKeyDown -= OnWindowKeyDown;   // a revisit must not count this view twice
            _window = null;
        };
        // One Box cursor: the view lives in a tab — going to Reports and back (no dialog
        // floats) lands the cursor in the box again.
        IsVisibleChanged += (_, e) =>
        {
            if (e.NewValue is true) Dispatcher.BeginInvoke(() => Focus(BillingFocus.Search), System.Windows.Threading.DispatcherPriority.Input);
        };
    }

    /// <summary>
    /// Detaches from the old view model before attaching the new one, so a replaced DataContext
    /// never keeps handlers on a discarded model.
    /// </summary>
    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (_vm != null)
        {
            _vm.PropertyChanged -= OnVmChanged;
            _vm.FocusRequested -= Focus;
        }
        _vm = DataContext as BillingViewModel;
        if (_vm != null)
        {
            _vm.PropertyChanged += OnVmChanged;
            _vm.FocusRequested += Focus;
            // Three tiles per row, so the default of 5 rows gives a limit of 15.
            _vm.TileLimit = _tileRows * 3;   // the store's grid existed before its first ApplyPreset
            ApplyPackQuantities();           // and before its first render
        }
    }

    // Returns rides with pack quantities so both columns start at the same left edge.
    private void ApplyPackQuantities()
    {
        // The quantity column is 156 wide when pack quantities show and 104 otherwise. It is
        // stored both as a double and as a GridLength, so width and column resources stay equal.
        var w = _vm?.ShowPackQuantities == true ? 156.0 : 104.0;
        this.Resources["Pb.QtyW"] = w;
        this.Resources["Pb.QtyCol"] = new GridLength(w);
    }

    private void ApplyPreset(double width)
    {
        // A width of 1400 or more picks the wide preset; for example, 1399 is compact.
        var wide = width >= ModulePresets.WideMinWidth;
        // The catalog column collapses to 0 only when quick picks are explicitly off; with no view
        // model the comparison is false and the column keeps its preset width.
        CatalogColumn.Width = new GridLength(_vm?.ShowQuickPicks == false ? 0 : wide ? WideCatalog : CompactCatalog);
        ApplyPackQuantities();
        // Dense only when wide and picks are hidden; exactly one of the long and short expiry
        // resources is Visible at a time.
        var dense = wide && _vm?.ShowQuickPicks == false;   // density rule follows the visible picks
        this.Resources["Pb.ExpiredLong"] = dense ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        this.Resources["Pb.ExpiredShort"] = dense ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
        PayColumn.Width = new GridLength(wide ? WidePay : CompactPay);
        // Each conditional mixes a double with an int, so its result is a double. This matters
        // because SizeLines reads Pb.LineH with an is-double pattern.
        this.Resources["Pb.LineH"] = wide ? 52.0 : 46;
        this.Resources["Pb.TotalFs"] = wide ? 44.0 : 38;
        // The currency-sign size follows the total size: 44 × 0.45 = 19.8 when wide, 38 × 0.45 =
        // 17.1 when compact.
        this.Resources["Pb.TotalRsFs"] = (wide ? 44.0 : 38) * 0.45;
        this.Resources["Pb.CashH"] = wide ? 60.0 : 52;
        this.Resources["Pb.CashFs"] = wide ? 28.0 : 24;
        this.Resources["Pb.QuickH"] = wide ? 48.0 : 42;
        this.Resources["Pb.ChangeH"] = wide ? 80.0 : 66;
        this.Resources["Pb.ChangeFs"] = wide ? 32.0 : 28;
        // 32 × 0.6 = 19.2 when wide, 28 × 0.6 = 16.8 when compact.
        this.Resources["Pb.ChangeRsFs"] = (wide ? 32.0 : 28) * 0.6;
        // Tiles and lines are sized last because SizeLines reads the Pb.LineH value written just
        // above.
        SizeTiles();
        SizeLines();
    }

    private void OnTileAreaSizeChanged(object sender, SizeChangedEventArgs e) => SizeTiles();

    /// <summary>Choose 3-5 whole rows so the tiles fill the window without a scrollbar.</summary>
    private void SizeTiles()
    {
        var available = TileScroll.ActualHeight;
        // Before layout the height is 0, so the method returns and keeps the previous row count
        // and TileLimit.
        if (available <= 0) return;
        var rows = 5;
        while (rows > 3 && Math.Floor(available / rows) - 8 < MinTileHeight) rows--;
        _tileRows = rows;
        // At three rows a tile can still be under MinTileHeight; it is clamped at 72, so for 300
        // the height is floor(100) − 8 = 92.
        this.Resources["Pb.TileH"] = Math.Max(72, Math.Floor(available / rows) - 8);
        // Assigns only when the limit differs, so repeated resizes with the same row count leave
        // TileLimit untouched.
        if (_vm != null && _vm.TileLimit != rows * 3) _vm.TileLimit = rows * 3;
    }

    private void OnLinesAreaSizeChanged(object sender, SizeChangedEventArgs e) => SizeLines();

    /// <summary>Show as many whole lines as fit the space left beside the next-line box.</summary>
    private void SizeLines()
    {
        // Falls back to 52 if the resource is missing or is not a double.
        var line = this.Resources["Pb.LineH"] is double h ? h : 52;
        var available = LinesArea.ActualHeight - NextBoxSpace;
        // Fits whole lines only. With an area of 400, 350 is left; at 52 a line that is 6 lines, a
        // MaxHeight of 312. It never goes below one line, and it is unchanged when nothing is
        // left.
        if (available > 0) LinesScroll.MaxHeight = Math.Max(line, Math.Floor(available / line) * line);
        // Deferred to Loaded priority so the scroll runs after the new MaxHeight has been laid
        // out.
        Dispatcher.BeginInvoke(ScrollToSelected, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>The newest scan is on screen; a selection brought back into view stays there.</summary>
    private void ScrollToSelected()
    {
        var line = _vm?.SelectedLine;
        if (line == null) return;
        // Forces layout so the container for a just-added line exists before it is looked up.
        LineList.UpdateLayout();
        // When the last line is selected the list scrolls fully to the end; other lines are
        // brought into view only as far as needed.
        if (line == _vm!.Lines.LastOrDefault()) { LinesScroll.ScrollToEnd(); return; }
        (LineList.ItemContainerGenerator.ContainerFromItem(line) as FrameworkElement)?.BringIntoView();
    }

    private void OnVmChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(BillingViewModel.SelectedLine))
            Dispatcher.BeginInvoke(ScrollToSelected, System.Windows.Threading.DispatcherPriority.Loaded);
        else if (e.PropertyName == nameof(BillingViewModel.ShowPackQuantities))
            ApplyPackQuantities();
        else if (e.PropertyName == nameof(BillingViewModel.ShowQuickPicks))   // density follows the visible picks
        {
            // Captured before ApplyPreset, because collapsing the catalog can take keyboard focus
            // away from the box that had it.
            var wantSearch = SearchBox.IsKeyboardFocusWithin || BillSearchBox.IsKeyboardFocusWithin;
            // A zero width means no layout yet; the first SizeChanged will apply the preset then.
            if (ActualWidth > 0) ApplyPreset(ActualWidth);               // re-lays columns, resources, tiles
            if (wantSearch) Dispatcher.BeginInvoke(() => Focus(BillingFocus.Search), System.Windows.Threading.DispatcherPriority.Input);   // the hide moved focus with it
        }
    }

    /// <summary>Quantity keys, Delete, the arrows and the function keys belong to the window
    /// (they work wherever focus is), unless a dialog is open over the bill.</summary>
    private void OnWindowKeyDown(object sender, KeyEventArgs e)
    {
        // Leaves the key unhandled, for its usual target, while the view is hidden, a dialog or
        // lookup is open, or another handler has already taken it.
        if (_vm == null || !IsVisible || e.Handled || _vm.HasOpenDialog || MainWindow.LookupOpenOver(this)) return;
        // With Alt held, WPF reports Key.System and puts the real key in SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;         // Alt+C must reach Cash too

        // A + or − still inside a scan belongs to the barcode, not to the quantity.
        if ((key is Key.Add or Key.Subtract or Key.OemPlus or Key.OemMinus) && (_window as MainWindow)?.Scanner.KeyInScan == true) return;
        var focus = Keyboard.FocusedElement;
        // While either search box has focus and SearchBox holds text, + and − stay as typed
        // characters.
        var typing = (focus == SearchBox || focus == BillSearchBox) && SearchBox.Text.Length > 0;   // a half-typed name keeps its keys
        var textBox = focus as TextBox;
        // True when the caret sits before the end of any focused text box.
        var midText = textBox != null && textBox.CaretIndex < textBox.Text.Length;
        // Ctrl or Alt combinations fail this, so the + and − cases fall through to default and
        // stay unhandled.
        var bare = Keyboard.Modifiers is ModifierKeys.None or ModifierKeys.Shift;   // '+' on the main row needs Shift

        switch (key)
        {
            case Key.Add or Key.OemPlus when !typing && bare:
                // Commits a quantity still being typed first, so the step applies to the typed
                // number and not the older one.
                CommitFocusedQuantity();
                _vm.IncreaseCommand.Execute(null);
                break;
            case Key.Subtract or Key.OemMinus when !typing && bare:
                CommitFocusedQuantity();
                _vm.DecreaseCommand.Execute(null);
                break;
            // Delete removes the selected line only when the caret is at the end of the text or no
            // text box has focus.
            case Key.Delete when !midText:
                _vm.RemoveCommand.Execute(null);
                break;                                            // a caret inside typed text keeps its Delete
            case Key.F2:
                Focus(BillingFocus.Search);
                break;
            case Key.F4:
                // F4 is marked handled even when discounts are not allowed, so it never reaches
                // the focused control.
                if (_vm.AllowDiscount) Focus(BillingFocus.Discount);
                break;
            case Key.F9:
                Focus(BillingFocus.Cash);
                break;
            // With any modifier held, F6 fails the guard and falls to default, unhandled.
            case Key.F6 when Keyboard.Modifiers == ModifierKeys.None:
                // CanExecute is checked first, so a disabled command makes the key do nothing
                // apart from being consumed.
                if (_vm.OpenReturnCommand.CanExecute(null)) _vm.OpenReturnCommand.Execute(null);
                break;
            case Key.F12:
                if (_vm.CompleteCommand.CanExecute(null)) _vm.CompleteCommand.Execute(null);
                break;
            case Key.Up:                                                 // move the line cursor
                _vm.MoveSelection(-1);
                break;
            case Key.Down:
                _vm.MoveSelection(1);
                break;
            default:
                // Unlisted keys return before Handled is set, so they reach the focused control as
                // usual.
                return;
        }
        e.Handled = true;
    }

    /// <summary>A click anywhere else on a panel is handled and ignored (mouse parity).</summary>
    private void OnScrimClick(object sender, MouseButtonEventArgs e) => e.Handled = true;

    /// <summary>Enter adds the first result; Escape clears the search text when there is any.</summary>
    private void OnSearchKeyDown(object sender, KeyEventArgs e)
    {
        if (_vm == null) return;
        if (e.Key == Key.Enter)
        {
            _vm.AddFirstResultCommand.Execute(null);
            e.Handled = true;
            return;
        }
        if (e.Key == Key.Escape && sender is TextBox { Text.Length: > 0 })
        {
            _vm.SearchText = string.Empty;
            e.Handled = true;
        }
    }

    /// <summary>Find bill: Enter searches, or opens the highlighted bill once that search has run;
    /// the arrows move the highlight while the cursor stays in the box.</summary>
    private void OnFindBillKeyDown(object sender, KeyEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: FindBillViewModel find }) return;
        if (e.Key == Key.Enter) _ = find.EnterAsync();
        else if (e.Key is Key.Up or Key.Down) find.MoveSelection(e.Key == Key.Up ? -1 : 1);
        else return;
        e.Handled = true;
    }

    /// <summary>Find bill opens with the cursor in its box, so the bill number and its keys go there
    /// rather than to the product search behind it.</summary>
    private void OnFindBillBoxLoaded(object sender, RoutedEventArgs e)
    {
        var box = (TextBox)sender;
        Dispatcher.BeginInvoke(() => box.Focus(), System.Windows.Threading.DispatcherPriority.Input);
    }

    /// <summary>Put the cursor where a task is waiting (and select, so typing replaces).</summary>
    public void Focus(BillingFocus target)
    {
        // Search, and any value without its own branch, goes to BillSearchBox when quick picks are
        // off, otherwise to SearchBox.
        TextBox? box = target switch
        {
            BillingFocus.Discount => DiscountBox,
            BillingFocus.Cash => CashBox,
            BillingFocus.Payment => PaymentAmountBox() ?? CashBox,   // an app without charges has no Payment box
            _ => _vm?.ShowQuickPicks == false ? BillSearchBox : SearchBox,   // one bill search, whichever panel is up
        };
        box.Focus();
        // Selecting all lets the next keystrokes replace what the box holds.
        box.SelectAll();
    }

    /// <summary>The first open charge's amount box, or null. The async ItemsControl container may not
    /// exist in the same dispatcher slice as the new row, so refresh layout before asking it.</summary>
    private TextBox? PaymentAmountBox()
    {
        // FocusPayment is the charge awaiting entry; when it is null, Focus falls back to CashBox.
        if (_vm?.FocusPayment is not { } awaiting) return null;
        PaymentsList.UpdateLayout();
        // Searches the charge's row container depth-first for the box named PaymentAmountBox; null
        // if the container or box is not found.
        return PaymentsList.ItemContainerGenerator.ContainerFromItem(awaiting) is { } row
            ? FindNamed<TextBox>(row, "PaymentAmountBox")
            : null;
    }

    /// <summary>Whole rupees with thousands separators, reformatted while the caret is at the end.</summary>
    private void OnRupeesTextChanged(object sender, TextChangedEventArgs e)
    {
        // Reformats only when the caret is at the end of the text.
        if (sender is not TextBox { CaretIndex: var at } box || at != box.Text.Length) return;   // mid-edit text is theirs
        // Text that Money.TryParseRupees rejects is left exactly as typed.
        if (!Pos.Core.Billing.Money.TryParseRupees(box.Text, out var rupees)) return;
        var text = Pos.Core.Billing.Money.Format(rupees);
        // Rewrites only when the formatted text differs and something other than commas and
        // leading zeros was typed, so "0" or "00" stays as entered.
        if (text != box.Text && box.Text.Replace(",", string.Empty, StringComparison.Ordinal).TrimStart('0').Length > 0)
        {
            box.Text = text;
            // Puts the caret back at the end, which keeps the next change eligible for
            // reformatting.
            box.CaretIndex = text.Length;
        }
    }

    /// <summary>The one rupees rule, applied at the event — never as a view-model correction.</summary>
    private void OnRupeesPreviewText(object sender, TextCompositionEventArgs e) =>
        e.Handled = !e.Text.All(c => char.IsAsciiDigit(c) || c == ',');

    /// <summary>
    /// A depth-first walk in child order that returns the first match of type T with the given
    /// Name, or null if none.
    /// </summary>
    private static T? FindNamed<T>(DependencyObject parent, string name) where T : FrameworkElement
    {
        var kids = VisualTreeHelper.GetChildrenCount(parent);
        for (var i = 0; i < kids; i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T typed && typed.Name == name) return typed;
            var found = FindNamed<T>(child, name);
            if (found != null) return found;
        }
        return null;
    }

    private void OnLineMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Clicking a bill line makes it the selected line.
        if (_vm is { } vm && sender is FrameworkElement { DataContext: BillLineViewModel line }) vm.SelectedLine = line;
    }

    /// <summary>Focusing a quantity selects its line and its text.</summary>
    private void OnQtyGotFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (_vm == null || sender is not TextBox box || box.DataContext is not BillLineViewModel line) return;
        _vm.SelectedLine = line;
        box.Dispatcher.BeginInvoke(box.SelectAll, System.Windows.Threading.DispatcherPriority.Input);   // select after the focus settles
    }

    /// <summary>Quantities take digits only.</summary>
    private void OnQtyPreviewText(object sender, TextCompositionEventArgs e) =>
        e.Handled = !e.Text.All(char.IsAsciiDigit);

    /// <summary>Enter charges the line and keeps the number selected for the next one; Escape turns
    /// back to the line's own number and gives the cursor up cleanly.</summary>
    private void OnQtyKeyDown(object sender, KeyEventArgs e)
    {
        if (sender is not TextBox box || box.DataContext is not BillLineViewModel line) return;
        if (e.Key == Key.Enter)
        {
            // Commits through SetQuantity; the box keeps focus with its text selected, so the next
            // digits replace it.
            _vm?.SetQuantity(line, box.Text);
            box.SelectAll();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            // The line's own number goes back first, so the LostFocus commit fired by moving to
            // search charges that number and not the discarded typing.
            box.Text = line.QtyText;
            Focus(BillingFocus.Search);
            e.Handled = true;
        }
    }

    private void OnQtyTextChanged(object sender, TextChangedEventArgs e)
    {
        // Each edit is passed to TypeQuantity as it happens; committing waits for SetQuantity on
        // Enter, focus loss or a + or − key.
        if (sender is TextBox { DataContext: BillLineViewModel line } box) _vm?.TypeQuantity(line, box.Text);
    }

    /// <summary>Leaving the number is itself charging it.</summary>
    private void OnQtyLostFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (sender is TextBox { DataContext: BillLineViewModel line } box) _vm?.SetQuantity(line, box.Text);
    }

    /// <summary>Let the typed number win before − or + moves it.</summary>
    private void CommitFocusedQuantity()
    {
        // Acts only when focus is in a bill line's quantity box; otherwise nothing is committed.
        if (Keyboard.FocusedElement is TextBox { DataContext: BillLineViewModel line } box) _vm?.SetQuantity(line, box.Text);
    }
}
