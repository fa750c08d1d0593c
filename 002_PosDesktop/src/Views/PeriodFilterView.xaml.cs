/*
 * Code-behind that keeps the view model's date-picker state in step with the popup, whether it is
 * closed by Escape or dismissed some other way.
 */
using System;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Pos.Presentation.Sales;

namespace Pos.Desktop.Views;

/// <summary>The Sales screen's period-filter chip row with its date picker popup.</summary>
public partial class PeriodFilterView : System.Windows.Controls.UserControl
{
    public PeriodFilterView()
    {
        InitializeComponent();

        // Escape closes the picker while it is open.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key != Key.Escape) return;
            // Acts only when the data context is a PeriodFilter with the picker open; otherwise
            // Escape is left unhandled for other handlers.
            if (DataContext is PeriodFilter { IsDatePickerOpen: true } filter)
            {
                filter.ClosePicker();
                e.Handled = true;
            }
        };
    }

    /// <summary>Closes the picker in the view model when the popup closes, however it
    /// was dismissed.</summary>
    private void OnPickerClosed(object? sender, EventArgs e)
        => (DataContext as PeriodFilter)?.ClosePicker();
}
