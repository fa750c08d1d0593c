/*
 * Sizes the top bar's store column in three width bands whenever the view resizes. It also keeps
 * keyboard focus in the Nav list on the selected item, both when Tab enters the list from outside
 * and when the selection moves while focus is already inside. The scrim and popup handlers only
 * write a closed state back to ShellViewModel.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Pos.Desktop.Controls;
using Pos.Presentation.Shell;

namespace Pos.Desktop.Views;

public partial class ShellView : UserControl
{
    /// <summary>
    /// Fixed store-card widths across the first two layout presets. The card is
    /// left natural below the compact preset.
    /// </summary>
    private const double WideStoreWidth = 430;

    private const double CompactStoreWidth = 394;

    public const double CompactMinWidth = 1366;

    public const double WideMinWidth = 1400;

    public ShellView()
    {
        InitializeComponent();
        SizeChanged += (_, e) => ApplySizePreset(e.NewSize.Width);

        Nav.PreviewGotKeyboardFocus += OnNavPreviewGotKeyboardFocus;
        Nav.SelectionChanged += (_, _) =>
        {
            // Keyboard focus follows the selected item while it is inside the rail.
            if (Nav.IsKeyboardFocusWithin
                && Nav.ItemContainerGenerator.ContainerFromItem(Nav.SelectedItem) is ListBoxItem selected
                && !selected.IsKeyboardFocused)
            {
                selected.Focus();
            }
        };
    }

    private void OnLookupScrimClick(object sender, MouseButtonEventArgs e)
    {
        (DataContext as ShellViewModel)?.CloseLookup();
    }

    private void OnCalculatorScrimClick(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is ShellViewModel shell) shell.IsCalculatorOpen = false;
    }

    /// <summary>
    /// StaysOpen is false, so the popup can close itself on an outside click; this writes that
    /// closed state back so the view model's flag stays in step.
    /// </summary>
    private void OnCashierMenuClosed(object sender, EventArgs e)
    {
        if (DataContext is ShellViewModel shell) shell.IsCashierMenuOpen = false;
    }

    /// <summary>
    /// Tabbing into the rail from outside lands on the selected item rather than
    /// the first one.
    /// </summary>
    private void OnNavPreviewGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        bool enteringFromOutside = e.OldFocus is not DependencyObject old || !Nav.IsAncestorOf(old);
        bool fromKeyboard = InputManager.Current.MostRecentInputDevice is KeyboardDevice;
        if (enteringFromOutside & fromKeyboard
            && Nav.ItemContainerGenerator.ContainerFromItem(Nav.SelectedItem) is ListBoxItem selected
            && e.NewFocus != selected)
        {
            // Handling the preview event cancels the focus move to the item Tab picked, and focus
            // goes to the selected container instead; if that container is not generated, the
            // default move stands.
            e.Handled = true;
            selected.Focus();
        }
    }

    private void ApplySizePreset(double width)
    {
        if (width >= WideMinWidth)
        {
            StoreColumn.Width = new GridLength(WideStoreWidth);
            return;
        }
        // The half-pixel allowance keeps a width such as 1365.6 in the compact band: 1380 gives
        // 394, 1400 gives 430, and 1300 leaves the column Auto.
        if (width >= CompactMinWidth - 0.5)
        {
            StoreColumn.Width = new GridLength(CompactStoreWidth);
            return;
        }
        StoreColumn.Width = GridLength.Auto;
    }
}
