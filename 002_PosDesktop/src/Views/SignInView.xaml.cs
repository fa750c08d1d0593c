/*
 * Sends typing on the cashier list and the PIN box into SignInViewModel one digit at a time. It
 * copies the add-cashier PasswordBox values into the view model as they change, and moves focus
 * when the view model raises FocusRequested or the view becomes visible. Every focus move is
 * queued on the dispatcher at Input priority, so it runs after the selection, visibility or layout
 * change that triggered it. _vm tracks the current DataContext and holds the event subscriptions.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Pos.Desktop.Controls;
using Pos.Presentation.Shell;

namespace Pos.Desktop.Views;

public partial class SignInView : UserControl
{
    private SignInViewModel? _vm;

    public SignInView()
    {
        InitializeComponent();

        // Unhooks the previous view model before hooking the new one, so a replaced view model
        // stops driving this view and no handler is attached twice.
        DataContextChanged += (_, _) =>
        {
            if (_vm != null)
            {
                _vm.FocusRequested -= OnFocusRequested;
                _vm.PropertyChanged -= OnVmChanged;
            }
            _vm = DataContext as SignInViewModel;
            if (_vm != null)
            {
                _vm.FocusRequested += OnFocusRequested;
                _vm.PropertyChanged += OnVmChanged;
            }
        };

        // Digits typed while the list has focus reach the PIN through the same handler the PIN box
        // uses.
        CashierList.PreviewTextInput += OnPinText;
        CashierList.PreviewKeyDown += (_, e) =>
        {
            // Arrows still move the selector; Backspace/Enter still drive the
            // PIN directly while the list has focus.
            if (e.Key is Key.Back or Key.Enter)
                OnPinKeyDown(PinBox, e);
        };
        CashierList.SelectionChanged += (_, _) =>
        {
            // A selection made without keyboard focus in the list sends input to the PIN.
            if (!CashierList.IsKeyboardFocusWithin && CashierList.SelectedItem is not null)
                Dispatcher.BeginInvoke(() => PinBox.Focus(), DispatcherPriority.Input);
        };

        // When the sign-in surface re-shows, put the caret somewhere useful.
        IsVisibleChanged += (_, e) =>
        {
            if (e.NewValue is true && _vm != null)
                Dispatcher.BeginInvoke(() =>
                    OnFocusRequested(_vm.IsAdding ? SignInFocus.NewName
                        : _vm.SelectedCashier is null ? SignInFocus.Cashiers : SignInFocus.Pin),
                    DispatcherPriority.Input);
        };
    }

    private void OnVmChanged(object? sender, PropertyChangedEventArgs e)
    {
        // The add-cashier boxes must start empty rather than inheriting
        // whatever was last typed.
        if (e.PropertyName == nameof(SignInViewModel.IsAdding) && _vm?.IsAdding == true)
        {
            NewPinBox.Clear();
            ConfirmPinBox.Clear();
        }
    }

    private void OnFocusRequested(SignInFocus target) => Dispatcher.BeginInvoke(() =>
    {
        switch (target)
        {
            case SignInFocus.NewName:
                NewNameBox.Focus();
                break;
            case SignInFocus.NewPin:
                NewPinBox.Focus();
                break;
            case SignInFocus.ConfirmPin:
                ConfirmPinBox.Focus();
                break;
            case SignInFocus.Cashiers:
                // A null focus target (nothing rendered) would throw.
                IInputElement next = CashierList.ItemContainerGenerator
                    .ContainerFromIndex(System.Math.Max(CashierList.SelectedIndex, 0))
                    as ListBoxItem ?? (IInputElement)CashierList;
                next.Focus();
                break;
            // Covers SignInFocus.Pin and any other value.
            default:
                PinBox.Focus();
                break;
        }
    }, DispatcherPriority.Input);

    /// <summary>
    /// Only ASCII digits reach the PIN; all other text input is swallowed.
    /// </summary>
    private void OnPinText(object sender, TextCompositionEventArgs e)
    {
        if (_vm is null || _vm.IsAdding) return;
        // With a cashier selected, "4a7" types 4 then 7; with none selected, the first digit sets
        // Error and the remaining characters are dropped.
        foreach (char c in e.Text)
        {
            if (!char.IsAsciiDigit(c)) continue;
            if (_vm.SelectedCashier is null)
            {
                _vm.Error = "Choose your name first";
                break;
            }
            _vm.TypeDigit(c);
            if (!PinBox.IsKeyboardFocused) PinBox.Focus();
        }
        // Marked handled even when no digit was accepted, so no bubbling TextInput handler on the
        // list or PIN box acts on it.
        e.Handled = true;
    }

    private void OnPinKeyDown(object sender, KeyEventArgs e)
    {
        if (_vm is null) return;
        if (e.Key == Key.Back)
        {
            _vm.Backspace();
            e.Handled = true;
        }
        else if (e.Key == Key.Enter)
        {
            // Runs the sign-in command directly; from the list this arrives with PinBox as sender,
            // which is not used.
            _vm.SignInCommand.Execute(null);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Clicking anywhere on the PIN box gives it keyboard focus.
    /// </summary>
    private void OnPinClick(object sender, MouseButtonEventArgs e) => PinBox.Focus();

    /// <summary>
    /// One rejected character rejects the whole composition: "12a" is dropped entirely, while "12"
    /// passes.
    /// </summary>
    private void OnDigitsOnly(object sender, TextCompositionEventArgs e)
        => e.Handled = !e.Text.All(char.IsAsciiDigit);

    /// <summary>
    /// PasswordBox.Password is not a bindable property, so each change is copied into the view
    /// model here.
    /// </summary>
    private void OnNewPinChanged(object sender, RoutedEventArgs e)
    {
        if (_vm != null) _vm.NewPin = NewPinBox.Password;
    }

    private void OnConfirmPinChanged(object sender, RoutedEventArgs e)
    {
        if (_vm != null) _vm.ConfirmPin = ConfirmPinBox.Password;
    }

    /// <summary>Enter in the confirm box adds the cashier.</summary>
    private void OnAddKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && _vm != null)
        {
            _vm.AddCashierCommand.Execute(null);
            e.Handled = true;
        }
    }
}
