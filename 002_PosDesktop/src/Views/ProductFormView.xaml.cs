/*
 * Code-behind that turns focus requests and state changes from ProductFormViewModel into keyboard
 * focus on the form's controls. It rebinds FocusRequested and PropertyChanged whenever the data
 * context changes, and picks the first field for a new or edited product. Every move is queued at
 * Input priority and goes through FocusField, which scrolls the control into view before focusing
 * it and selecting its text.
 */
using System.ComponentModel;
using System.Windows;
using Pos.Core.Catalog;
using Pos.Presentation.Products;

namespace Pos.Desktop.Views;

/// <summary>
/// The product form. Focus requests from the view model move focus to the named field,
/// with the text pre-selected when there is text to overtype. A new product opens on the
/// name, an edit on the price, and an opened name entry takes focus when it appears.
/// </summary>
public partial class ProductFormView
{
    private ProductFormViewModel? _vm;

    public ProductFormView()
    {
        InitializeComponent();
        DataContextChanged += (_, _) =>
        {
            // Unsubscribe the old view model so a replaced form stops steering focus here.
            if (_vm != null)
            {
                _vm.FocusRequested -= OnFocusRequested;
                _vm.PropertyChanged -= OnFormChanged;
            }
            _vm = DataContext as ProductFormViewModel;
            if (_vm != null)
            {
                _vm.FocusRequested += OnFocusRequested;
                _vm.PropertyChanged += OnFormChanged;
                // A new product lands on the name; an edit lands on the price.
                Dispatcher.BeginInvoke(
                    () => FocusField(_vm.IsEdit ? PriceBox : NameBox),
                    System.Windows.Threading.DispatcherPriority.Input);
            }
        };
    }

    private void OnFormChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(ProductFormViewModel.NameEntry)) return;
        // Only a change to a non-null NameEntry moves focus; clearing it leaves focus where it is.
        if (_vm?.NameEntry != null)
            Dispatcher.BeginInvoke(
                () => FocusField(NameEntryBox),
                System.Windows.Threading.DispatcherPriority.Input);
    }

    /// <summary>
    /// Several fields share a control: BoxCount and BoxPrice both go to the box price box,
    /// ProductBarcode goes to the barcode box, and any field without its own case falls to the
    /// low-stock box.
    /// </summary>
    private void OnFocusRequested(ProductField field) => Dispatcher.BeginInvoke(() =>
        FocusField(field switch
        {
            ProductField.Name => NameBox,
            ProductField.Barcode => BarcodeBox,
            ProductField.Category => CategoryBox,
            ProductField.Unit => UnitBox,
            ProductField.Price => PriceBox,
            ProductField.Cost => CostBox,
            ProductField.OpeningStock => OpeningStockBox,
            ProductField.GenericName => GenericNameBox,
            ProductField.RackLocation => RackBox,
            // Without strips and without a leading box count the per-strip count
            // comes first; otherwise the strip count does.
            ProductField.PackPerBox => DataContext is ProductFormViewModel { HasStrips: false, BoxCountInFirst: false } ? PerStripBox : StripsBox,
            ProductField.PackPerStrip => PerStripBox,
            ProductField.PackBoxPrice => BoxPriceBox,
            ProductField.PackTabletPrice => TabletPriceBox,
            _ => LowStockBox,
        }), System.Windows.Threading.DispatcherPriority.Input);

    private static void FocusField(System.Windows.Controls.Control control)
    {
        // Scrolling first brings a field in a long form into view before it takes focus; only text
        // boxes get SelectAll, and other controls just take focus.
        control.BringIntoView();
        control.Focus();
        if (control is System.Windows.Controls.TextBox box) box.SelectAll();
    }
}
