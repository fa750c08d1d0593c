/*
 * Moves keyboard focus and scrolling on the supplier form in answer to its SupplierFormViewModel.
 * The cursor goes to the first field when a model is attached and to a named field on
 * FocusRequested. The form scrolls to the top when a warning or form error appears, and the cursor
 * moves to the days box when credit terms are picked. Every move is queued on the dispatcher at
 * Input priority and ends in FocusField.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Pos.Core.Suppliers;
using Pos.Presentation.Suppliers;

namespace Pos.Desktop.Views;

public partial class SupplierFormView : UserControl
{
    /// <summary>
    /// The attached model, swapped with its two event subscriptions whenever DataContext changes.
    /// </summary>
    private SupplierFormViewModel _vm;

    public SupplierFormView()
    {
        InitializeComponent();
        DataContextChanged += (_, _) =>
        {
            if (_vm != null)
            {
                _vm.FocusRequested -= OnFocusRequested;
                _vm.PropertyChanged -= OnVmChanged;
            }
            _vm = DataContext as SupplierFormViewModel;
            if (_vm != null)
            {
                _vm.FocusRequested += OnFocusRequested;
                _vm.PropertyChanged += OnVmChanged;
                // Every newly attached model starts with the cursor in NameBox, deferred so that
                // the focus change runs after the current update.
                Dispatcher.BeginInvoke(() => FocusField(NameBox), DispatcherPriority.Input);
            }
        };
    }

    private void OnVmChanged(object sender, PropertyChangedEventArgs e)
    {
        // A message that appeared after a save went nowhere is behind the cursor, at
        // the top of a scrolled form — bring it in view.
        if (e.PropertyName == nameof(SupplierFormViewModel.DuplicateWarning)
            && _vm?.DuplicateWarning != null)
            Dispatcher.BeginInvoke(() => Body.ScrollToTop(), DispatcherPriority.Input);
        // Only a non-null error scrolls, so clearing the error leaves the scroll position alone.
        if (e.PropertyName == nameof(SupplierFormViewModel.FormError)
            && _vm?.FormError != null)
            Dispatcher.BeginInvoke(() => Body.ScrollToTop(), DispatcherPriority.Input);
        // Choosing credit terms shows the days box — move there rather than down.
        if (e.PropertyName == nameof(SupplierFormViewModel.Terms) && _vm?.IsCredit == true)
            Dispatcher.BeginInvoke(() => FocusField(CreditDaysBox), DispatcherPriority.Input);
    }

    private void OnFocusRequested(SupplierField field) => Dispatcher.BeginInvoke(() =>
    {
        // Payable goes to the cash chip and OpeningPayableDays to the days box; any field not
        // listed lands in NotesBox.
        Control target = field switch
        {
            SupplierField.Name => NameBox,
            SupplierField.ContactPerson => ContactBox,
            SupplierField.Mobile => MobileBox,
            SupplierField.OtherPhone => OtherPhoneBox,
            SupplierField.Email => EmailBox,
            SupplierField.Address => AddressBox,
            SupplierField.City => CityBox,
            SupplierField.Ntn => NtnBox,
            SupplierField.Strn => StrnBox,
            SupplierField.Terms => CashChoice,
            SupplierField.CreditDays => CreditDaysBox,
            _ => NotesBox,
        };
        FocusField(target);
    }, DispatcherPriority.Input);

    private static void FocusField(Control control)
    {
        // Scrolling comes before Focus so the cursor lands on a visible control. Only text boxes
        // get SelectAll, so typing replaces their content, while the chip button just takes focus.
        control.BringIntoView();
        control.Focus();
        if (control is TextBox text) text.SelectAll();
    }
}
