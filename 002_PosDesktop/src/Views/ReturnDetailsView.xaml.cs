/*
 * Moves keyboard focus to the input for the step a return has reached, and scrolls the body down
 * to it, by listening for Step changes on the view model. The subscription follows DataContext:
 * the old view model is unhooked before the new one is hooked.
 */
using System.Windows;
using System.Windows.Controls;

using Pos.Presentation.Suppliers;

namespace Pos.Desktop.Views;

public partial class ReturnDetailsView : UserControl
{
    private ReturnDetailsViewModel? _vm;

    public ReturnDetailsView()
    {
        InitializeComponent();

        DataContextChanged += (_, _) =>
        {
            if (_vm is not null) _vm.PropertyChanged -= OnVmChanged;
            _vm = DataContext as ReturnDetailsViewModel;
            if (_vm is not null) _vm.PropertyChanged += OnVmChanged;
        };
    }

    private void OnVmChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(ReturnDetailsViewModel.Step) || _vm is null) return;

        Control? target = _vm.Step switch
        {
            ReturnStep.HandOver => CollectedBox,
            ReturnStep.Decide => AmountBox,
            ReturnStep.Reject => CancelBox,
            ReturnStep.Reverse => ReverseBox,
            _ => null,
        };

        // Queued at Input priority, which runs after pending layout and render work, so the step's
        // box is rendered before it takes focus. Steps with no box only scroll.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, () =>
        {
            Body.ScrollToBottom();
            target?.Focus();
        });
    }

    private void OnRetryChecked(object sender, RoutedEventArgs e)
    {
        _vm?.ChooseOutcomeCommand.Execute(null);
    }
}
