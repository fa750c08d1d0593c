/*
 * Backs the racks settings screen. It loads the rack list through the rack admin service into
 * Rows, then lets the owner rename a row inline, add a rack through a separate strip, or delete
 * one after a confirm overlay. Each write awaits the service and switches on the RackResult it
 * returns: Saved updates Rows in place, and Invalid or Failed leaves the edit open and shows the
 * text it carries. Only one of rename, add or the delete overlay is active at a time, and IsBusy
 * blocks a second write while one is awaiting. SaveChangesAsync and DiscardChanges let the
 * navigation guard settle or drop whatever is open.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pos.Core.Catalog;
using Pos.Presentation.Shell;

namespace Pos.Presentation.Settings
{
    /// <summary>
    /// The store's racks: the names the products screen lets you file a product
    /// under. A flat list of names, so the whole table sits in front of the
    /// owner and every row carries its own inline edit.
    ///
    /// What you can do to a rack mirrors what happens to the products on it:
    ///
    /// - Rename a rack → every product carrying it follows. Its Id doesn't move.
    /// - Delete a rack with no products on it → gone.
    /// - Delete a rack with products on it → refused at the screen, and the
    ///   store can refuse it too.
    /// </summary>
    public sealed partial class RacksViewModel : ObservableObject, ISettingsSection
    {
        /// <summary>
        /// Shown in place of the list when LoadAsync fails. IsEmpty stays false then, so the
        /// empty-state text never replaces it.
        /// </summary>
        public const string LoadFailed = "The racks couldn't be loaded. Check the connection to the store database.";

        /// <summary>
        /// Every read and write of racks goes through this service. Rows is the only local copy and
        /// is patched from the results.
        /// </summary>
        private readonly Pos.Core.Catalog.IRackAdmin _racks;

        public RacksViewModel(Pos.Core.Catalog.IRackAdmin admin)
        {
            _racks = admin;
            // Created once and then changed in place with Clear, Add, Insert and Remove, so
            // bindings to Rows keep tracking the same collection.
            Rows = new ObservableCollection<RackRow>();
            // Starts empty rather than null, so the Trim calls in IsDirty and the add path always
            // have a string.
            _addName = string.Empty;
        }

        public ObservableCollection<RackRow> Rows { get; }

        /// <summary>The rack the table has focused, or null.</summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(RenameSelectedCommand))]
        private RackRow? _selectedRow;

        /// <summary>The rack currently being renamed, or null.</summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsRenaming))]
        private RackRow? _editingRow;

        /// <summary>True while the rename field for <see cref="EditingRow"/> is open.</summary>
        public bool IsRenaming => EditingRow is not null;

        /// <summary>True while the "add a rack" strip is open.</summary>
        [ObservableProperty] private bool _isAddOpen;

        /// <summary>The name typed into the add strip. Raw: validated on save, so the owner sees
        /// the refusal under the field rather than the button quietly doing nothing.</summary>
        [ObservableProperty] private string _addName;

        /// <summary>The add strip's own refusal, shown under its field.</summary>
        [ObservableProperty] private string? _addError;

        /// <summary>A rename or a delete is in flight.</summary>
        [ObservableProperty] private bool _isBusy;

        /// <summary>The rack pending deletion, or null. The confirm-delete overlay
        /// is open exactly while there is one.</summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsDeleteOpen), nameof(DeleteTitle), nameof(Shortcuts))]
        private RackRow? _deleteRow;

        /// <summary>
        /// Set only when LoadAsync fails and cleared when the next load starts.
        /// </summary>
        [ObservableProperty] private string? _loadError;

        /// <summary>What just happened — a rename done, a delete refused. Cleared the
        /// moment the owner starts on another rack.</summary>
        [ObservableProperty] private string? _message;
        /// <summary>
        /// Every branch sets this before Message, so the message's style is already right when the
        /// new text is announced.
        /// </summary>
        [ObservableProperty] private bool _messageIsError;

        /// <summary>
        /// Shortcuts reads IsRenaming, so it is re-announced whenever the edited row changes.
        /// </summary>
        partial void OnEditingRowChanged(RackRow? value) => OnPropertyChanged(nameof(Shortcuts));

        partial void OnIsAddOpenChanged(bool value) => OnPropertyChanged(nameof(Shortcuts));

        /// <summary>
        /// Typing clears the last refusal at once. IsDirty is recomputed because it depends on this
        /// text.
        /// </summary>
        partial void OnAddNameChanged(string value)
        {
            AddError = null;
            OnPropertyChanged(nameof(IsDirty));
        }

        // ----------------------------- state --------------------------------

        public bool IsDeleteOpen => DeleteRow is not null;

        /// <summary>The question the confirm-delete overlay asks, naming the rack.</summary>
        public string DeleteTitle => DeleteRow is not null ? "Delete “" + DeleteRow.Name + "”?" : string.Empty;

        /// <summary>
        /// Raised when the rename or add field should take the focus.
        /// </summary>
        public event Action? FocusEditRequested;

        /// <summary>
        /// True when there's nothing to show — and the honest answer after a
        /// failed load, because there's no list then. <see cref="LoadError"/>
        /// says which it is.
        /// </summary>
        public bool IsEmpty => Rows.Count == 0 && LoadError is null;

        /// <summary>
        /// Row count in the current culture's grouping. For example, 0 gives "0 racks", 1 takes the
        /// singular wording, and 1200 gives "1,200 racks" in English cultures.
        /// </summary>
        public string Description
            => Rows.Count == 1
                ? "1 rack · pick it on the product form, Details tab"
                : Rows.Count.ToString("N0") + " racks · pick one on the product form, Details tab";

        public string Footer => "Renaming a rack moves every product on it. "
            + "A rack with products can't be deleted.";

        /// <summary>
        /// The shortcut line, reading what the current state actually accepts.
        ///
        /// Racks order themselves alphabetically, so there's no reorder shortcut
        /// here.
        /// </summary>
        public System.Collections.Generic.IReadOnlyList<ShortcutHint> Shortcuts
        {
            get
            {
                // The checks run in priority order: the delete overlay wins, then an open edit or
                // add strip, then plain browsing.
                if (IsDeleteOpen) return new[] { new ShortcutHint(new[] { "Esc" }, "Cancel") };
                if (IsRenaming || IsAddOpen) return new[]
                {
                    new ShortcutHint(new[] { "Enter" }, "Save"),
                    new ShortcutHint(new[] { "Esc" }, "Cancel"),
                };
                return new[]
                {
                    new ShortcutHint(new[] { "↑", "↓" }, "Move"),
                    new ShortcutHint(new[] { "F2" }, "Rename"),
                    new ShortcutHint(new[] { "Ctrl", "N" }, "Add rack"),
                    new ShortcutHint(new[] { "Del" }, "Delete"),
                };
            }
        }

        /// <summary>
        /// True when there's something to save: an edit that would change the name, or an add strip
        /// with text in it.
        /// </summary>
        public bool IsDirty
        {
            get
            {
                var row = EditingRow;
                // && binds tighter than ||, so this is (rename that changes the name) or (add
                // strip with text). Only EditName is trimmed. A Name of "Bread" with EditName "
                // Bread " counts as clean.
                return row is not null && row.EditName.Trim() != row.Name
                    || IsAddOpen && AddName.Trim().Length > 0;
            }
        }

        // ----------------------------- load ---------------------------------

        public async Task LoadAsync()
        {
            LoadError = null;
            try
            {
                // The fetch happens before any state changes. If it throws, the current rows, edit
                // and selection are left as they were and only LoadError is set.
                var rows = await _racks.RacksAsync();
                // The Id is kept rather than the row, because every row is rebuilt below and the
                // old objects no longer match.
                var selectedId = SelectedRow?.Id;
                EditingRow = null;
                IsAddOpen = false;
                DeleteRow = null;
                Rows.Clear();
                foreach (var r in rows) Rows.Add(new RackRow(r));

                // Reloading an open screen lands on the rack that was focused,
                // not the first one.
                SelectedRow = Rows.FirstOrDefault(r => r.Id == selectedId);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                LoadError = LoadFailed;
            }
            // Runs on both paths. Mutating Rows raises no change notice for the computed
            // properties, so OnRowsChanged announces them.
            Message = null;
            OnRowsChanged();
        }

        /// <summary>
        /// Called after every change to Rows or to the edit state, so the computed properties that
        /// depend on them refresh together.
        /// </summary>
        private void OnRowsChanged()
        {
            OnPropertyChanged(nameof(Description));
            OnPropertyChanged(nameof(IsEmpty));
            OnPropertyChanged(nameof(Shortcuts));
            OnPropertyChanged(nameof(IsDirty));
        }

        // ----------------------------- selection ----------------------------

        /// <summary>
        /// Step <paramref name="delta"/> rows (-1 up / +1 down), clamped. With
        /// nothing selected the first call lands on the top row — or the bottom,
        /// for an upward step.
        /// </summary>
        public void Move(int delta)
        {
            // The selection stays put while a field or overlay is open, so focus cannot move away
            // from the row being edited or deleted.
            if (IsRenaming || IsAddOpen || IsDeleteOpen || Rows.Count == 0) return;

            // For example, with 5 rows and nothing selected, -1 lands on index 4 and +1 on index
            // 0. From index 0, a -1 step gives -1, which the clamp turns back into 0.
            int index = SelectedRow is null
                ? (delta > 0 ? 0 : Rows.Count - 1)
                : Rows.IndexOf(SelectedRow) + delta;
            SelectedRow = Rows[Math.Clamp(index, 0, Rows.Count - 1)];
        }

        // ----------------------------- rename -------------------------------

        [RelayCommand]
        private void Rename(RackRow row)
        {
            // Renaming is refused while the add strip is open or a write is awaiting. A rename may
            // replace another rename.
            if (IsAddOpen || IsBusy) return;

            // Only one row is in edit mode at a time. The earlier row's edit closes unsaved.
            if (EditingRow is { } other && !ReferenceEquals(other, row))
                other.IsEditing = false;

            SelectedRow = row;
            // Seeding from the current name makes IsDirty start false and shows the existing text
            // in the field.
            row.EditName = row.Name;
            row.EditError = null;
            row.IsEditing = true;
            EditingRow = row;
            Message = null;
            // Raised after the row is in edit mode, so the view finds the field open when it moves
            // the focus.
            FocusEditRequested?.Invoke();
        }

        // ----------------------- verbs (tray + shortcuts) -------------------

        private bool CanRenameSelected() => SelectedRow is not null;

        /// <summary>
        /// Re-evaluated whenever SelectedRow changes, through the NotifyCanExecuteChangedFor
        /// attribute on that field.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanRenameSelected))]
        private void RenameSelected()
        {
            if (SelectedRow is { } row) Rename(row);
        }

        [RelayCommand]
        private void CancelRename()
        {
            // Does nothing harmful when no rename is open. OpenAdd and DiscardChanges call it
            // unconditionally.
            if (EditingRow is { } row)
            {
                row.IsEditing = false;
                row.EditError = null;
            }
            EditingRow = null;
            // Raised explicitly, because changing EditingRow announces only IsRenaming and
            // Shortcuts.
            OnPropertyChanged(nameof(IsDirty));
        }

        [RelayCommand]
        private async Task SaveRenameAsync()
        {
            var row = EditingRow;
            // The busy check stops a second Enter from sending a duplicate rename while the first
            // is awaiting.
            if (row is null || IsBusy) return;

            var name = row.EditName;
            // A name that is the same after trimming closes the field without calling the store.
            // Otherwise the untrimmed text is passed on.
            if (name.Trim() == row.Name) { CancelRename(); return; }

            IsBusy = true;
            try
            {
                // Kept before Info is replaced, so the message can name the rack as it was.
                var oldName = row.Name;
                switch (await _racks.RenameAsync(row.Id, name))
                {
                    case RackResult.Saved saved:
                        // The row takes the record the store returned, so the table shows the name
                        // as saved rather than as typed.
                        row.Info = saved.Rack;
                        row.IsEditing = false;
                        EditingRow = null;
                        MessageIsError = false;
                        Message = $"Renamed “{oldName}” to “{saved.Rack.Name}”. "
                            + "Its products show the new rack.";
                        break;

                    // Both refusals leave EditingRow set, so the field stays open and
                    // SaveChangesAsync reports false. Only Invalid moves the focus back to the
                    // field.
                    case RackResult.Invalid invalid:
                        row.EditError = invalid.Message;
                        FocusEditRequested?.Invoke();
                        break;

                    case RackResult.Failed failed:
                        row.EditError = failed.Message;
                        break;
                }
            }
            finally { IsBusy = false; OnRowsChanged(); }
        }

        // ----------------------------- add ----------------------------------

        [RelayCommand]
        private void OpenAdd()
        {
            // Opening the add strip first closes any open rename, unsaved.
            if (IsBusy) return;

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
            // AddName goes to the store raw. Validation happens there, and an Invalid result shows
            // under the field.
            if (!IsAddOpen || IsBusy) return;

            IsBusy = true;
            try
            {
                switch (await _racks.AddAsync(AddName))
                {
                    case RackResult.Saved saved:
                        // The rack lands where it belongs in the order —
                        // alphabetical — not at the end.
                        var row = new RackRow(saved.Rack);
                        // Walks forward until the first name that is not ordinally smaller.
                        // Example: with "Bread" and "Milk", a new "Eggs" passes Bread and stops at
                        // Milk, so it is inserted at 1. Ordinal order puts uppercase before
                        // lowercase, so "Zinc" sorts before "apple".
                        int at = 0;
                        while (at < Rows.Count &&
                               string.CompareOrdinal(Rows[at].Name, row.Name) < 0) at++;
                        Rows.Insert(at, row);
                        SelectedRow = row;
                        IsAddOpen = false;
                        AddName = string.Empty;
                        MessageIsError = false;
                        Message = $"Added “{saved.Rack.Name}”. Choose it on the product form.";
                        break;

                    // Both refusals keep the strip open, which SaveChangesAsync reads as not
                    // settled.
                    case RackResult.Invalid invalid:
                        AddError = invalid.Message;
                        FocusEditRequested?.Invoke();
                        break;

                    case RackResult.Failed failed:
                        AddError = failed.Message;
                        break;
                }
            }
            finally { IsBusy = false; OnRowsChanged(); }
        }

        // ----------------------------- delete -------------------------------

        [RelayCommand]
        private void AskDelete(RackRow? row)
        {
            // A null argument, as from the Del shortcut, falls back to the focused row.
            row ??= SelectedRow;
            if (row is null || IsRenaming || IsAddOpen || IsBusy) return;
            SelectedRow = row;

            // The check runs here first so a rack with products never opens the overlay. The store
            // can still refuse later through Invalid.
            if (!row.CanDelete)
            {
                MessageIsError = true;
                Message = $"“{row.Name}” can't be deleted. {RackRules.HasProducts(row.ProductCount)}";
                return;
            }

            Message = null;
            // Setting this opens the overlay and announces IsDeleteOpen, DeleteTitle and
            // Shortcuts.
            DeleteRow = row;
        }

        [RelayCommand]
        private void CancelDelete() => DeleteRow = null;

        [RelayCommand]
        private async Task ConfirmDeleteAsync()
        {
            var row = DeleteRow;
            if (row is null || IsBusy) return;

            IsBusy = true;
            try
            {
                switch (await _racks.DeleteAsync(row.Id))
                {
                    case RackResult.Saved _:
                        // The index is taken before removal, so focus moves to the row that takes
                        // the deleted row's place. Example: deleting index 2 of 3 leaves 2 rows,
                        // and Min(2, 1) selects index 1.
                        int index = Rows.IndexOf(row);
                        Rows.Remove(row);
                        SelectedRow = Rows.Count == 0
                            ? null
                            : Rows[Math.Min(index, Rows.Count - 1)];
                        MessageIsError = false;
                        // The removed row is still held in the local variable, so its name is
                        // still available for the message.
                        Message = $"Deleted “{row.Name}”.";
                        break;

                    case RackResult.Invalid invalid:
                        MessageIsError = true;
                        Message = $"“{row.Name}” can't be deleted. {invalid.Message}";
                        break;

                    case RackResult.Failed failed:
                        MessageIsError = true;
                        Message = failed.Message;
                        break;
                }
            }
            finally
            {
                // The overlay closes whatever the outcome, including when DeleteAsync throws.
                DeleteRow = null;
                IsBusy = false;
                OnRowsChanged();
            }
        }

        // ------------------------- the save lifecycle -----------------------

        /// <summary>
        /// Settles the add strip or an open rename for the navigation guard. A rename
        /// the store refuses stays open for fixing — returning false.
        /// </summary>
        public async Task<bool> SaveChangesAsync()
        {
            // The add strip and a rename are never open together: OpenAdd cancels the rename, and
            // Rename refuses while the strip is open. So the order of these checks only picks
            // which one to settle.
            if (IsAddOpen)
            {
                await ConfirmAddAsync();
                // Success is read from the strip having closed. A refusal, or an early return
                // because a write was busy, leaves it open and yields false.
                return !IsAddOpen;
            }
            if (IsRenaming)
            {
                await SaveRenameAsync();
                // A rename is settled only if EditingRow was cleared, by a successful save or by
                // the unchanged-name shortcut.
                return !IsRenaming;
            }
            // With nothing being edited there is nothing to settle. An open delete overlay does
            // not block leaving.
            return true;
        }

        /// <summary>
        /// Each step is harmless when its part isn't open, so this can be called in any state to
        /// drop the add text, the rename and the delete overlay.
        /// </summary>
        public void DiscardChanges()
        {
            CancelAdd();
            CancelRename();
            DeleteRow = null;
        }
    }
}
