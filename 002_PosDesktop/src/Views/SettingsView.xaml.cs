/*
 * The settings screen: the rail of sections on the left and the chosen section on the right.
 * Everything shown comes from bindings to SettingsViewModel and its section view models. The code
 * here does the view-side steps (picking a logo file, restoring a day's backup and restarting),
 * hands a category's return-window pick to its view model, and routes the section's keys. The
 * keys are taken from the window while the view is loaded (Ui.HookWindowKeys), so they work
 * wherever focus sits; Esc there answers the unsaved-changes prompt (Stay) or a delete question
 * (Keep it). The add strips, the lists (for the row being renamed) and the cashier box answer
 * their own Enter and Esc in the XAML. A section's list takes the cursor when the section opens,
 * and the cursor goes to the box a section asks for (FocusEditRequested, the cashiers'
 * DialogOpened).
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using Pos.Desktop.Controls;
using Pos.Desktop.Printing;
using Pos.Presentation.Settings;
using Pos.Presentation.Shell;

namespace Pos.Desktop.Views;

public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();
        Ui.HookWindowKeys(this, OnWindowKeyDown);
        // The sections are built with the view model, so their requests are followed with it.
        DataContextChanged += (_, e) =>
        {
            if (e.OldValue is SettingsViewModel old)
            {
                if (old.Categories is { } c) c.FocusEditRequested -= FocusCategoryBox;
                if (old.Racks is { } r) r.FocusEditRequested -= FocusRackBox;
                if (old.Cashiers is { } k) k.DialogOpened -= FocusCashierBox;
            }
            if (e.NewValue is SettingsViewModel vm)
            {
                if (vm.Categories is { } c) c.FocusEditRequested += FocusCategoryBox;
                if (vm.Racks is { } r) r.FocusEditRequested += FocusRackBox;
                if (vm.Cashiers is { } k) k.DialogOpened += FocusCashierBox;
            }
        };
    }

    // The add box or the renamed row's box, whichever is open; the cashier box's first field.
    private void FocusCategoryBox() => FocusFirstBox(CategoriesPanel);
    private void FocusRackBox() => FocusFirstBox(RacksPanel);
    private void FocusCashierBox() => FocusFirstBox(CashiersPanel);

    /// <summary>Puts the cursor in the first box showing in the section, once layout has caught up.</summary>
    private void FocusFirstBox(FrameworkElement section) => Dispatcher.BeginInvoke(() =>
    {
        section.UpdateLayout();
        if (FirstBox(section) is { } box)
        {
            box.Focus();
            box.SelectAll();
        }
    }, DispatcherPriority.Input);

    private static TextBox? FirstBox(DependencyObject parent)
    {
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            // Hidden parts (a closed strip, rows not being renamed) are skipped whole.
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is UIElement { IsVisible: true } && (child as TextBox ?? FirstBox(child)) is { } box) return box;
        }
        return null;
    }

    /// <summary>A section's list takes the cursor when the section opens, on its selected row when
    /// that row is showing, so ↑ ↓ move the selection.</summary>
    private void OnRowsShown(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.NewValue is not true || sender is not ListBox rows) return;
        Dispatcher.BeginInvoke(() =>
        {
            var row = rows.SelectedItem is { } item ? rows.ItemContainerGenerator.ContainerFromItem(item) as ListBoxItem : null;
            (row ?? (UIElement)rows).Focus();
        }, DispatcherPriority.Input);
    }

    /// <summary>The keys the section's shortcut card lists, wherever focus sits in the window. Esc
    /// answers an open prompt; nothing else acts while a dialog is open, the list keys wait while a
    /// row is being renamed, and Del leaves a box being typed in alone.</summary>
    private void OnWindowKeyDown(object sender, KeyEventArgs e)
    {
        // The lookup owns the keys while it is open.
        if (DataContext is not SettingsViewModel vm || !IsVisible || e.Handled || MainWindow.LookupOpenOver(this)) return;
        ICommand? cancel = vm.IsUnsavedOpen ? vm.StayCommand
            : vm.IsCategories && vm.Categories!.IsDeleteOpen ? vm.Categories.CancelDeleteCommand
            : vm.IsRacks && vm.Racks!.IsDeleteOpen ? vm.Racks.CancelDeleteCommand : null;
        if (e.Key == Key.Escape && cancel is not null)
        {
            cancel.Execute(null);
            e.Handled = true;
            return;
        }
        if (vm.HasOpenDialog) return;
        // Alt+arrow arrives as a system key.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        var mods = Keyboard.Modifiers;
        ICommand? rename = null, add = null, delete = null;
        if (vm.IsCategories && vm.Categories is { IsRenaming: false } c)
            (rename, add, delete) = (c.RenameSelectedCommand, c.OpenAddCommand, c.AskDeleteCommand);
        else if (vm.IsRacks && vm.Racks is { IsRenaming: false } r)
            (rename, add, delete) = (r.RenameSelectedCommand, r.OpenAddCommand, r.AskDeleteCommand);
        else if (vm.IsCashiers) add = vm.Cashiers!.OpenAddCommand;

        if (mods == ModifierKeys.Control && key == Key.S && vm.CurrentForm is { } form) _ = form.SaveChangesAsync();
        else if (mods == ModifierKeys.Control && key == Key.Tab && vm.IsPreferences) vm.Preferences!.MoveTab(1);
        else if (mods == ModifierKeys.Control && key == Key.N && add is not null) add.Execute(null);
        else if (mods == ModifierKeys.None && key == Key.F2 && rename?.CanExecute(null) == true) rename.Execute(null);
        else if (mods == ModifierKeys.None && key == Key.Delete && delete is not null && e.OriginalSource is not TextBoxBase) delete.Execute(null);
        else if (mods == ModifierKeys.Alt && key is Key.Up or Key.Down && vm.IsCategories && !vm.Categories!.IsRenaming)
            _ = vm.Categories!.MoveSelectedAsync(key == Key.Up ? -1 : 1);
        else return;
        e.Handled = true;
    }

    /// <summary>"Choose logo…": a picture file becomes the receipt logo, or the reason it can't.</summary>
    private void OnChooseLogo(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = "Pictures (*.png;*.jpg;*.jpeg;*.bmp)|*.png;*.jpg;*.jpeg;*.bmp" };
        if (DataContext is not SettingsViewModel { StoreInfo: { } store } || dialog.ShowDialog(Window.GetWindow(this)) != true) return;
        var (logo, error) = LogoImages.FromFile(dialog.FileName);
        store.SetLogo(logo, error);
    }

    /// <summary>A pick from a category's return-window menu; the stored window being shown is no
    /// pick. After the call the menu shows what is stored, as a refused pick leaves it.</summary>
    private async void OnReturnDaysChanged(object sender, SelectionChangedEventArgs e)
    {
        if (sender is not ComboBox { DataContext: CategoryRow row, SelectedItem: ReturnDaysOption option } box
            || option == row.ReturnDays || DataContext is not SettingsViewModel { Categories: { } categories }) return;
        await categories.SetReturnDaysAsync(row, option);
        box.SetCurrentValue(Selector.SelectedItemProperty, row.ReturnDays);
    }

    /// <summary>Restores the row's day over this shop's records once the owner agrees, keeping a
    /// safety copy first, then restarts as onboarding's restore does.</summary>
    private async void OnRestoreClick(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: BackupDayRow row }
            || DataContext is not SettingsViewModel { Backups: { IsBusy: false } backups }
            || Window.GetWindow(this) is not { DataContext: ShellViewModel { DailyBackups: { } daily } } window) return;
        if (MessageBox.Show(window,
                $"Bring the shop back to the backup of {row.DayText}, taken at {row.TakenText}?\n\n"
                + "Everything recorded since then is replaced. A copy of the records as they are now is kept first, "
                + "and POS Desktop restarts when the restore is done.",
                "POS Desktop", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;
        backups.IsBusy = true;
        backups.Problem = null;
        try
        {
            await daily.RestoreAsync(row.Choice.Day, keepSafetyCopy: true, new Progress<string>(text => backups.Status = text));
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            backups.Status = null;
            backups.Problem = "The restore didn't finish. Nothing was changed. Check the internet connection, then try again.";
            backups.IsBusy = false;
            return;
        }
        App.RestartApp();
    }
}
