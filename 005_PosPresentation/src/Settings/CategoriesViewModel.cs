/*
 * Backs the category settings screen: it loads categories from ICategoryAdmin into Rows, tracks
 * one selected row, at most one inline rename or one add form, and one pending delete, and sends
 * each edit to the admin service one at a time under IsBusy. Each service call returns a Saved,
 * Invalid or Failed result. Saved updates the local rows in place and refreshes CategoryTiles.
 * Invalid and Failed show their text either next to the edit or in the shared Message. Every
 * change to the row list ends in OnRowsChanged, which recomputes the first and last flags and
 * raises change notices for the derived text, the shortcut hints and IsDirty.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pos.Core.Catalog;
using Pos.Presentation.Shell;

namespace Pos.Presentation.Settings;

public sealed partial class CategoriesViewModel : ObservableObject, ISettingsSection
{
    private ICategoryAdmin _admin;

    /// <summary>
    /// Shown in place of the list whenever CategoriesAsync throws anything other than
    /// OutOfMemoryException.
    /// </summary>
    public const string LoadFailed = "The categories couldn't be loaded. Check the connection to the store database.";

    /// <summary>
    /// Changing the selection re-evaluates whether RenameSelectedCommand can run, because
    /// CanRenameSelected depends on it.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RenameSelectedCommand))]
    private CategoryRow? _selectedRow;

    /// <summary>
    /// The row whose name is being edited inline, or null. IsRenaming and, through
    /// OnEditingRowChanged, Shortcuts follow it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsRenaming))]
    private CategoryRow? _editingRow;

    [ObservableProperty]
    private bool _isAddOpen;

    [ObservableProperty]
    private string _addName;

    [ObservableProperty]
    private string? _addError;

    [ObservableProperty]
    private bool _isBusy;

    /// <summary>
    /// The row awaiting delete confirmation. A non-null value opens the confirm dialog and narrows
    /// the shortcut hints to Esc.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsDeleteOpen), nameof(DeleteTitle), nameof(Shortcuts))]
    private CategoryRow? _deleteRow;

    [ObservableProperty]
    private string? _loadError;

    [ObservableProperty]
    private string? _message;

    [ObservableProperty]
    private bool _messageIsError;

    public CategoriesViewModel(ICategoryAdmin admin)
    {
        _admin = admin;
        Rows = new ObservableCollection<CategoryRow>();
        // Starts empty so IsDirty can call Trim on it before the add form is ever opened.
        _addName = string.Empty;
    }

    public ObservableCollection<CategoryRow> Rows { get; }

    public bool IsRenaming => EditingRow is not null;

    public bool IsDeleteOpen => DeleteRow is not null;

    public string DeleteTitle => DeleteRow is null ? string.Empty : $"Delete “{DeleteRow.Name}”?";

    public event Action? FocusEditRequested;

    public string Description =>
        $"{Rows.Count} categories for the whole store · shown in this order as filters in Products and Inventory";

    partial void OnEditingRowChanged(CategoryRow? value) => OnPropertyChanged(nameof(Shortcuts));

    partial void OnIsAddOpenChanged(bool value) => OnPropertyChanged(nameof(Shortcuts));

    /// <summary>
    /// Any keystroke in the add form clears the previous error and re-raises IsDirty, which is
    /// computed from AddName.
    /// </summary>
    partial void OnAddNameChanged(string value)
    {
        AddError = null;
        OnPropertyChanged(nameof(IsDirty));
    }

    // MARK: - Return window row menu

    /// <summary>What each per-category return-window choice does when picked.</summary>
    public async Task SetReturnDaysAsync(CategoryRow row, ReturnDaysOption option)
    {
        // A null choice equal to a null current value also returns here, so re-picking the store
        // default makes no call.
        if (option.Days == row.Info.ReturnDays) return;

        switch (await _admin.SetReturnDaysAsync(row.Id, option.Days))
        {
            case CategoryResult.Saved saved:
                row.Info = row.Info with { ReturnDays = saved.Category.ReturnDays };
                MessageIsError = false;
                // Null days means the store default. 0, -1 and 1 get their own wording, and any
                // other value is shown as a day count, for example 14 gives "allowed within 14
                // days".
                Message =
                    $"“{row.Name}”: returns {(option.Days is not { } days
                        ? "follow the store default (POS preferences)"
                        : days switch
                        {
                            Pos.Core.Sales.ReturnWindows.NoReturns => "not allowed",
                            Pos.Core.Sales.ReturnWindows.NoLimit => "allowed at any time",
                            Pos.Core.Sales.ReturnWindows.SameDay => "allowed on the same day only",
                            _ => $"allowed within {days} days",
                        })}.";
                break;
            case CategoryResult.Invalid invalid:
                MessageIsError = true;
                Message = invalid.Message;
                // row.Info is left unchanged here. Raising a Rows notice lets bindings re-read the
                // rows so the menu can show the stored value again.
                OnPropertyChanged(nameof(Rows));
                break;
            case CategoryResult.Failed failed:
                MessageIsError = true;
                Message = failed.Message;
                break;
        }
    }

    /// <summary>
    /// Derived from Rows on every read. It is refreshed only because OnRowsChanged raises its
    /// change notice.
    /// </summary>
    public string Footer =>
        $"{Rows.Sum(r => r.ProductCount)} products in {Rows.Count} categories. "
        + $"The first six show as chips; the rest are under More. Renaming a category "
        + $"updates every product in it.";

    public IReadOnlyList<ShortcutHint> Shortcuts
    {
        get
        {
            // The delete dialog takes precedence over an open rename or add form when choosing
            // which hints to show.
            if (IsDeleteOpen) return [new ShortcutHint(["Esc"], "Cancel")];
            if (IsRenaming || IsAddOpen)
            {
                return
                [
                    new ShortcutHint(["Enter"], "Save"),
                    new ShortcutHint(["Esc"], "Cancel"),
                ];
            }

            return
            [
                new ShortcutHint(["↑", "↓"], "Move"),
                new ShortcutHint(["F2"], "Rename"),
                new ShortcutHint(["Ctrl", "N"], "Add category"),
                new ShortcutHint(["Alt", "↑", "↓"], "Reorder"),
                new ShortcutHint(["Del"], "Delete"),
            ];
        }
    }

    /// <summary>
    /// Both comparisons trim first, so a rename of "Snacks" typed as " Snacks " is not dirty, and
    /// an add form holding only spaces is not dirty either.
    /// </summary>
    public bool IsDirty =>
        EditingRow is { } row && row.EditName.Trim() != row.Name ||
        IsAddOpen && AddName.Trim().Length > 0;

    // MARK: - Commands

    public const int ChipCount = 6;

    /// <summary>Reloads the categories and keeps the selected one selected when it still exists.</summary>
    public async Task LoadAsync()
    {
        LoadError = null;
        try
        {
            var categories = await _admin.CategoriesAsync();
            // CategoryTiles receives the categories in the order the service returned them, before
            // the sort below is applied.
            CategoryTiles.Update(categories);

            // The id is captured before Rows is cleared. The rebuilt rows are new objects, so the
            // selection is matched again by id, and it becomes null if that category is gone.
            var selectedId = SelectedRow?.Id;
            EditingRow = null;
            IsAddOpen = false;
            DeleteRow = null;
            Rows.Clear();
            // Sorted by SortOrder, with Name breaking ties between equal SortOrder values.
            foreach (var category in categories.OrderBy(c => c.SortOrder).ThenBy(c => c.Name))
            {
                Rows.Add(new CategoryRow(category));
            }

            SelectedRow = Rows.FirstOrDefault(r => r.Id == selectedId);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            LoadError = LoadFailed;
        }

        // Runs after both success and failure, so an older status message never stays beside
        // freshly loaded or failed data.
        Message = null;
        OnRowsChanged();
    }

    /// <summary>Recomputes each row's neighbour flags.</summary>
    private void OnRowsChanged()
    {
        // IsFirst and IsLast must be recomputed after any add, remove or move. With 3 rows, only
        // index 0 is first and only index 2 is last.
        for (var i = 0; i < Rows.Count; i++)
        {
            Rows[i].IsFirst = i == 0;
            Rows[i].IsLast = i == Rows.Count - 1;
        }

        OnPropertyChanged(nameof(Description));
        OnPropertyChanged(nameof(Footer));
        OnPropertyChanged(nameof(Shortcuts));
        OnPropertyChanged(nameof(IsDirty));
    }

    public void Move(int delta)
    {
        // Moves keyboard selection only, with no service call. With no selection, a positive delta
        // picks the first row and a negative one picks the last.
        if (IsRenaming || IsAddOpen || IsDeleteOpen || Rows.Count == 0) return;

        var target = SelectedRow is { } row ? Rows.IndexOf(row) + delta : delta > 0 ? 0 : Rows.Count - 1;
        // Clamping keeps the selection on the end row. With 4 rows, index 3 plus 1 gives 4, which
        // clamps back to 3.
        SelectedRow = Rows[Math.Clamp(target, 0, Rows.Count - 1)];
    }

    [RelayCommand]
    private void Rename(CategoryRow row)
    {
        if (IsAddOpen || IsBusy) return;

        // Only one row may be in edit mode, so a row already being edited is switched out before
        // this one takes over.
        if (EditingRow is { } other && !ReferenceEquals(other, row)) other.IsEditing = false;
        SelectedRow = row;
        // The edit box always starts from the saved name, discarding any text left from an earlier
        // cancelled edit.
        row.EditName = row.Name;
        row.EditError = null;
        row.IsEditing = true;
        EditingRow = row;
        Message = null;
        FocusEditRequested?.Invoke();
    }

    private bool CanRenameSelected() => SelectedRow is not null;

    [RelayCommand(CanExecute = nameof(CanRenameSelected))]
    private void RenameSelected()
    {
        if (SelectedRow is { } row) Rename(row);
    }

    [RelayCommand]
    private void CancelRename()
    {
        if (EditingRow is { } row)
        {
            row.IsEditing = false;
            row.EditError = null;
        }

        // Cleared even when no row was editing. IsDirty is raised by hand because it is computed
        // from EditingRow and AddName, not declared as dependent.
        EditingRow = null;
        OnPropertyChanged(nameof(IsDirty));
    }

    [RelayCommand]
    private async Task SaveRenameAsync()
    {
        if (EditingRow is not { } row || IsBusy) return;
        // An edit that differs only in surrounding spaces is treated as no change, so it is
        // cancelled without calling the service.
        if (row.EditName.Trim() == row.Name)
        {
            CancelRename();
            return;
        }

        IsBusy = true;
        try
        {
            var oldName = row.Name;
            switch (await _admin.RenameAsync(row.Id, row.EditName))
            {
                case CategoryResult.Saved saved:
                    // Built before row.Info is replaced, so the renamed category is substituted by
                    // id while the other rows pass their current Info.
                    CategoryTiles.Update(Rows.Select(r => r.Id == row.Id ? saved.Category : r.Info));
                    row.Info = saved.Category;
                    row.IsEditing = false;
                    EditingRow = null;
                    MessageIsError = false;
                    Message =
                        $"Renamed “{oldName}” to “{saved.Category.Name}”. "
                        + $"Products, Inventory and Billing show the new name.";
                    break;
                case CategoryResult.Invalid invalid:
                    // Invalid and Failed keep the row in edit mode with the error shown on it.
                    // Only Invalid returns focus to the edit box.
                    row.EditError = invalid.Message;
                    FocusEditRequested?.Invoke();
                    break;
                case CategoryResult.Failed failed:
                    row.EditError = failed.Message;
                    break;
            }
        }
        finally
        {
            IsBusy = false;
            // Runs on every outcome, so IsBusy is released and IsDirty and Shortcuts are re-raised
            // even after an error.
            OnRowsChanged();
        }
    }

    [RelayCommand]
    private void OpenAdd()
    {
        if (IsBusy) return;

        // Closing any rename first keeps the add form and an inline rename from being open at the
        // same time.
        CancelRename();
        AddName = string.Empty;
        AddError = null;
        IsAddOpen = true;
        Message = null;
        FocusEditRequested?.Invoke();
    }

    [RelayCommand]
    private void CancelAdd()
    {
        IsAddOpen = false;
        AddName = string.Empty;
        AddError = null;
        OnPropertyChanged(nameof(IsDirty));
    }

    [RelayCommand]
    private async Task ConfirmAddAsync()
    {
        if (!IsAddOpen || IsBusy) return;

        IsBusy = true;
        try
        {
            // AddName is sent untrimmed. On Invalid or Failed the form stays open with AddError
            // set.
            switch (await _admin.AddAsync(AddName))
            {
                case CategoryResult.Saved saved:
                    CategoryTiles.Update(Rows.Select(r => r.Info).Append(saved.Category));
                    var row = new CategoryRow(saved.Category);
                    // A new category is appended at the end of Rows. It is not re-sorted against
                    // the others.
                    Rows.Add(row);
                    SelectedRow = row;
                    IsAddOpen = false;
                    AddName = string.Empty;
                    MessageIsError = false;
                    Message = $"Added “{saved.Category.Name}”. Choose it when you add or edit a product.";
                    break;
                case CategoryResult.Invalid invalid:
                    AddError = invalid.Message;
                    FocusEditRequested?.Invoke();
                    break;
                case CategoryResult.Failed failed:
                    AddError = failed.Message;
                    break;
            }
        }
        finally
        {
            IsBusy = false;
            OnRowsChanged();
        }
    }

    public async Task MoveRowAsync(CategoryRow row, int delta)
    {
        var index = Rows.IndexOf(row);
        // Locally the row moves only one step, in the direction of delta's sign, while the raw
        // delta goes to MoveAsync. Moves off either end return early without a call.
        var target = index + Math.Sign(delta);
        if (IsBusy || IsRenaming || IsAddOpen || index < 0 || target < 0 || target >= Rows.Count)
        {
            return;
        }

        IsBusy = true;
        try
        {
            switch (await _admin.MoveAsync(row.Id, delta))
            {
                case CategoryResult.Saved:
                    Rows.Move(index, target);
                    SelectedRow = row;
                    MessageIsError = false;
                    // Reports crossing the ChipCount boundary. Moving index 5 down to 6 puts the
                    // row under More, and moving index 6 up to 5 makes it a chip. Other moves
                    // clear the message.
                    Message = target < ChipCount && index >= ChipCount
                        ? $"“{row.Name}” is now a chip in Products and Inventory."
                        : target >= ChipCount && index < ChipCount
                            ? $"“{row.Name}” is now under More in Products and Inventory."
                            : null;
                    break;
                case CategoryResult.Failed failed:
                    MessageIsError = true;
                    Message = failed.Message;
                    break;
            }
        }
        finally
        {
            IsBusy = false;
            OnRowsChanged();
        }
    }

    [RelayCommand]
    private Task MoveUpAsync(CategoryRow row) => MoveRowAsync(row, -1);

    [RelayCommand]
    private Task MoveDownAsync(CategoryRow row) => MoveRowAsync(row, 1);

    public Task MoveSelectedAsync(int delta) => SelectedRow is { } row ? MoveRowAsync(row, delta) : Task.CompletedTask;

    [RelayCommand]
    private void AskDelete(CategoryRow? row)
    {
        // Called with null from the keyboard command, in which case the selected row is used.
        row ??= SelectedRow;
        if (row is null || IsRenaming || IsAddOpen || IsBusy) return;

        SelectedRow = row;
        // A row that cannot be deleted never opens the dialog. The reason goes to Message instead.
        if (!row.CanDelete)
        {
            MessageIsError = true;
            Message = $"“{row.Name}” can't be deleted. {CategoryRules.HasProducts(row.ProductCount)}";
            return;
        }

        Message = null;
        DeleteRow = row;
    }

    [RelayCommand]
    private void CancelDelete() => DeleteRow = null;

    [RelayCommand]
    private async Task ConfirmDeleteAsync()
    {
        if (DeleteRow is not { } row || IsBusy) return;

        IsBusy = true;
        try
        {
            switch (await _admin.DeleteAsync(row.Id))
            {
                case CategoryResult.Saved:
                    // The index is read before removal so the selection can land on the row that
                    // took its place. Deleting index 2 of 3 selects index Math.Min(2, 1), which is
                    // 1.
                    var index = Rows.IndexOf(row);
                    Rows.Remove(row);
                    CategoryTiles.Update(Rows.Select(r => r.Info));
                    SelectedRow = Rows.Count == 0 ? null : Rows[Math.Min(index, Rows.Count - 1)];
                    MessageIsError = false;
                    Message = $"Deleted “{row.Name}”.";
                    break;
                case CategoryResult.Invalid invalid:
                    MessageIsError = true;
                    Message = $"“{row.Name}” can't be deleted. {invalid.Message}";
                    break;
                case CategoryResult.Failed failed:
                    MessageIsError = true;
                    Message = failed.Message;
                    break;
            }
        }
        finally
        {
            // The dialog closes on every outcome, so errors are shown in Message rather than
            // inside it.
            DeleteRow = null;
            IsBusy = false;
            OnRowsChanged();
        }
    }

    // MARK: - ISettingsSection

    public async Task<bool> SaveChangesAsync()
    {
        // Add and rename are never open together, because OpenAdd cancels any rename and Rename
        // returns while the add form is open, so only one branch applies. Each branch reports
        // success by whether its form closed, and a form stays open on Invalid or Failed.
        if (IsAddOpen)
        {
            await ConfirmAddAsync();
            return !IsAddOpen;
        }

        if (IsRenaming)
        {
            await SaveRenameAsync();
            return !IsRenaming;
        }

        return true;
    }

    public void DiscardChanges()
    {
        // Closes the add form, any inline rename and the delete dialog without calling the
        // service.
        CancelAdd();
        CancelRename();
        DeleteRow = null;
    }
}
