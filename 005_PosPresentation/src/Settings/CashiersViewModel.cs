/*
 * Runs the staff settings pane: it keeps a list of cashier rows read through ICashierAdmin, opens
 * an add or change-PIN dialog over it, and sends each save, on/off switch or owner change back
 * through the same service. Results come back as result types, which become field errors, a green
 * or red message line, or a refreshed row. IsBusy is shared by every command, so only one save
 * runs at a time. The session decides who counts as "yourself" and who may change owners. The
 * optional licence gate caps how many cashiers may be active.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pos.Core.Abstractions;
using Pos.Core.Licensing;
using Pos.Core.Staff;
using Pos.Presentation.Shell;

namespace Pos.Presentation.Settings;

/// <summary>
/// Cashiers & PIN: who works the store and the PIN each one signs in with.
/// They sign in with their name and that PIN, on every counter.
/// </summary>
public sealed partial class CashiersViewModel : ObservableObject, ISettingsSection
{
    /// <summary>What the pane says when it could not read the list at first.</summary>
    public const string LoadFailed =
        "The cashiers couldn't be loaded. Check the connection to the store database.";

    /// <summary>What the pane says when saving a change does not get through.</summary>
    public const string SaveFailed =
        "The change couldn't be saved. Check the connection to the store database.";

    private readonly ICashierAdmin _admin;
    private readonly ISessionContext _session;
    /// <summary>
    /// Optional; when null, OverLimit falls back to OpenLicenceGate.Instance.
    /// </summary>
    private readonly ILicenceGate? _licence;

    public CashiersViewModel(
        ICashierAdmin admin,
        ISessionContext session,
        ILicenceGate? licence = null)
    {
        _admin = admin;
        _session = session;
        _licence = licence;
    }

    /// <summary>The list, including the cashiers who are turned off.</summary>
    public ObservableCollection<CashierRow> Rows { get; } = [];

    [ObservableProperty] private CashierRow? _selectedRow;

    /// <summary>
    /// Every property listed here is computed from Dialog, so changing Dialog alone updates the
    /// title, the button, the shortcut hints and which dialog is visible.
    /// </summary>
    [NotifyPropertyChangedFor(nameof(IsDialogOpen), nameof(IsAddOpen), nameof(IsChangePinOpen),
        nameof(DialogTitle), nameof(DialogSub), nameof(DialogButton), nameof(Shortcuts))]
    [ObservableProperty] private CashierDialog _dialog;

    /// <summary>Which cashier the open dialog is about; null while adding one.</summary>
    [ObservableProperty] private CashierRow? _pinRow;

    [ObservableProperty] private string _name = string.Empty;
    [ObservableProperty] private string _pin = string.Empty;
    [ObservableProperty] private string _confirmPin = string.Empty;

    [ObservableProperty] private string? _nameError;
    [ObservableProperty] private string? _pinError;
    [ObservableProperty] private string? _confirmError;

    [ObservableProperty] private bool _isBusy;

    /// <summary>Set when the list could not be read from the store.</summary>
    [ObservableProperty] private string? _loadError;

    /// <summary>The last result of a save, English, shown under the list.</summary>
    [ObservableProperty] private string? _message;
    [ObservableProperty] private bool _messageIsError;

    /// <summary>
    /// Typing in a box clears only that box's error; the other boxes keep theirs until the next
    /// save.
    /// </summary>
    partial void OnNameChanged(string value) => NameError = null;

    partial void OnPinChanged(string value) => PinError = null;

    partial void OnConfirmPinChanged(string value) => ConfirmError = null;

    /// <summary>Raised when a dialog opens, so its first box takes the keys.</summary>
    public event Action? DialogOpened;

    /// <inheritdoc />
    public string Description => $"{Rows.Count(r => r.IsActive)} of {Rows.Count} can sign in · on every counter · a cashier who is turned off keeps their past sales";

    /// <summary>
    /// Recomputed whenever Dialog changes: Enter and Esc while a dialog is open, list movement and
    /// Ctrl+N otherwise.
    /// </summary>
    public IReadOnlyList<ShortcutHint> Shortcuts =>
        IsDialogOpen
            ? [new ShortcutHint(["Enter"], "Save"), new ShortcutHint(["Esc"], "Cancel")]
            : [new ShortcutHint(["↑", "↓"], "Move"), new ShortcutHint(["Ctrl", "N"], "Add cashier")];

    public bool IsDialogOpen => Dialog != CashierDialog.None;
    public bool IsAddOpen => Dialog == CashierDialog.Add;
    public bool IsChangePinOpen => Dialog == CashierDialog.ChangePin;

    /// <summary>
    /// Reads PinRow, which Open sets before Dialog, so the title already names the new row when the
    /// Dialog change is raised.
    /// </summary>
    public string DialogTitle => IsAddOpen ? "Add cashier" : $"Change PIN for {PinRow?.Name}";
    public string DialogSub => IsAddOpen
        ? "They sign in with their name and this PIN, on every counter."
        : "They sign in with the new PIN from now on, on every counter.";
    public string DialogButton => IsAddOpen ? "Add cashier" : "Change PIN";

    /// <summary>True while an open dialog holds something typed but not saved.</summary>
    public bool IsDirty =>
        IsDialogOpen && (Name.Trim() != "" || Pin.Length > 0 || ConfirmPin.Length > 0);

    /// <summary>Reads the list from the store and puts the selection back on it.</summary>
    public async Task LoadAsync()
    {
        LoadError = null;
        try
        {
            // Rows are rebuilt as new CashierRow objects, so the selection is found again by Id;
            // if that cashier is gone, SelectedRow becomes null.
            var selectedId = SelectedRow?.Id;
            var accounts = await _admin.AllAsync();
            Rows.Clear();
            foreach (var account in accounts) Rows.Add(new CashierRow(account));
            SelectedRow = Rows.FirstOrDefault(r => r.Id == selectedId);
            // CanChangeOwners and Description have no backing field, so their change must be
            // raised by hand.
            OnPropertyChanged(nameof(CanChangeOwners));
            Dialog = CashierDialog.None;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // On failure the old rows and any open dialog stay as they were.
            LoadError = LoadFailed;
        }
        // Clears the message on both paths, so a caller that wants to show a result must call
        // Saved or Failed after this method returns.
        Message = null;
        OnPropertyChanged(nameof(Description));
   }

    /// <summary>Moves the selection one row, keyboard-list style.</summary>
    public void Move(int delta)
    {
        if (IsDialogOpen || Rows.Count == 0) return;
        // With no selection, down starts at the top and up at the bottom. Example: 5 rows with the
        // last selected and delta +1 gives 5, which is clamped to 4, so the selection stays on the
        // last row.
        var at = SelectedRow is null ? (delta > 0 ? 0 : Rows.Count - 1) : Rows.IndexOf(SelectedRow) + delta;
        SelectedRow = Rows[Math.Clamp(at, 0, Rows.Count - 1)];
    }

    /// <summary>
    /// Resets every box and error before setting Dialog, so the dialog never opens showing the
    /// previous entry; DialogOpened fires last, once the boxes are visible.
    /// </summary>
    private void Open(CashierDialog dialog, CashierRow? row)
    {
        PinRow      = row;
        Name        = string.Empty;
        Pin         = string.Empty;
        ConfirmPin  = string.Empty;
        NameError = PinError = ConfirmError = null;
        Message     = null;
        Dialog      = dialog;
        DialogOpened?.Invoke();
    }

    /// <summary>
    /// Why a new cashier can't be added, or null, when the licence caps how
    /// many can sign in and this shop is already at the cap. Only cashiers
    /// who can still sign in count against it.
    /// </summary>
    private string? OverLimit()
    {
        // Only active rows count, taken from the list as last loaded. Example: a limit of 3 with 3
        // active rows gives 3 < 3, which is false, so the message is returned.
        var gate = _licence ?? OpenLicenceGate.Instance;
        var max = gate.Limit("cashiers", int.MaxValue);
        if (Rows.Count(r => r.IsActive) < max) return null;
        return $"Your plan allows {max} cashiers who can sign in. Turn one off first, or contact us to change the plan.";
    }

    [RelayCommand]
    private void OpenAdd()
    {
        // The cap is checked before the busy check, so a shop at its cap sees the plan message
        // even while a save is running.
        if (OverLimit() is { } over) { Failed(over); return; }
        if (!IsBusy) Open(CashierDialog.Add, null);
    }

    [RelayCommand]
    private void ChangePin(CashierRow row)
    {
        if (IsBusy) return;
        SelectedRow = row;
        Open(CashierDialog.ChangePin, row);
    }

    [RelayCommand]
    private void CloseDialog()
    {
        Dialog = CashierDialog.None;
        // The name is left in place, but IsDirty turns false anyway because no dialog is open.
        Pin = ConfirmPin = string.Empty;
    }

    [RelayCommand]
    private async Task ConfirmAsync()
    {
        // The IsBusy guard stops a second Enter from sending a second save while the first is
        // still waiting.
        if (!IsDialogOpen || IsBusy) return;

        IsBusy = true;
        try
        {
            if (IsAddOpen)
            {
                var result = await _admin.AddAsync(Name, Pin, ConfirmPin);
                if (result is AddCashierResult.Added added)
                {
                    CloseDialog();
                    // Saved must come after LoadAsync, because LoadAsync clears Message; the new
                    // cashier is then selected by Id among the freshly built rows.
                    await LoadAsync();
                    SelectedRow = Rows.FirstOrDefault(r => r.Id == added.Cashier.Id);
                    Saved($"Added {added.Cashier.Name}. They can sign in on every counter now.");
                }
                else if (result is AddCashierResult.Invalid invalid)
                {
                    ShowErrors(invalid.Errors);
                }
                return;
            }

            var row = PinRow;
            if (row is null) return;
            // A PIN change does not reload the list, because the row shows nothing that a PIN
            // change alters.
            var changed = await _admin.ChangePinAsync(row.Id, Pin, ConfirmPin);
            if (changed is CashierChangeResult.Saved)
            {
                CloseDialog();
                Saved($"{row.Name}'s PIN is changed.");
            }
            else if (changed is CashierChangeResult.Invalid invalid)
            {
                ShowErrors(invalid.Errors);
            }
            else if (changed is CashierChangeResult.Refused refused)
            {
                // A refusal closes the dialog and shows the service's own message; an Invalid
                // result keeps the dialog open with field errors.
                CloseDialog();
                Failed(refused.Message);
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Any failure closes the dialog, so SaveChangesAsync then reports true.
            CloseDialog();
            Failed(SaveFailed);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task ToggleAsync(CashierRow row)
    {
        if (IsBusy || IsDialogOpen) return;
        SelectedRow = row;

        // Names are compared ignoring case. The check only applies when turning a row off, because
        // turning an inactive row on is never blocked here.
        if (row.IsActive && string.Equals(row.Name, _session.CashierName, StringComparison.OrdinalIgnoreCase))
        {
            Failed("You can't turn yourself off while you are signed in.");
            return;
        }

        // Turning somebody back on counts against the cap, so it is
        // checked the same way adding a cashier is. Turning one off is never
        // blocked: that is what clears a place for somebody new.
        if (!row.IsActive && OverLimit() is { } over) { Failed(over); return; }

        IsBusy = true;
        try
        {
            var result = await _admin.SetActiveAsync(row.Id, !row.IsActive);
            if (result is CashierChangeResult.Saved saved)
            {
                // The row object is updated in place rather than reloaded, so the selection and
                // list position stay put.
                row.Account = saved.Cashier;
                Saved(saved.Cashier.IsActive
                    ? $"{saved.Cashier.Name} can sign in again."
                    : $"{saved.Cashier.Name} is turned off and can't sign in. Their past sales keep their name.");
                return;
            }
            if (result is CashierChangeResult.Refused refused) Failed(refused.Message);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Failed(SaveFailed);
        }
        finally
        {
            IsBusy = false;
            // Runs on every path, because the active count in Description may have changed.
            OnPropertyChanged(nameof(Description));
        }
  }

    /// <summary>What the pane says when somebody tries to change their own owner tick.</summary>
    public const string OwnYourself =
        "You can't change your own owner tick. Ask another owner to change it.";

    [RelayCommand]
    private async Task ToggleOwnerAsync(CashierRow row)
    {
        if (IsBusy || IsDialogOpen) return;
        SelectedRow = row;

        // The view may already have flipped the tick, so RefreshOwner is called on every path that
        // leaves the account unchanged.
        if (!_session.IsOwner)
        {
            row.RefreshOwner();
            Failed("Only an owner can make someone an owner.");
            return;
        }
        // Names are compared ignoring case, the same as in ToggleAsync, and this check applies
        // both to granting and to removing the owner tick.
        if (string.Equals(row.Name, _session.CashierName, StringComparison.OrdinalIgnoreCase))
        {
            row.RefreshOwner();
            Failed(OwnYourself);
            return;
        }

        IsBusy = true;
        try
        {
            var result = await _admin.SetOwnerAsync(row.Id, !row.IsOwner);
            if (result is CashierChangeResult.Saved saved)
            {
                row.Account = saved.Cashier;
                Saved(saved.Cashier.IsOwner
                    ? $"{saved.Cashier.Name} is an owner: they see money owed to suppliers and record payments."
                    : $"{saved.Cashier.Name} is no longer an owner.");
                return;
            }
            if (result is CashierChangeResult.Refused refused)
            {
                row.RefreshOwner();
                Failed(refused.Message);
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            row.RefreshOwner();
            Failed(SaveFailed);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>True when the session is an owner, so this page may change owners.</summary>
    public bool CanChangeOwners => _session.IsOwner;
    private void ShowErrors(IReadOnlyDictionary<CashierField, string> errors)
    {
        // A field missing from the dictionary becomes null, so errors left over from an earlier
        // attempt are cleared.
        NameError = errors.GetValueOrDefault(CashierField.Name);
        PinError = errors.GetValueOrDefault(CashierField.Pin);
        ConfirmError = errors.GetValueOrDefault(CashierField.ConfirmPin);
    }

    private void Saved(string message)
    {
        // The flag is set before Message, so it already matches by the time the message change is
        // raised.
        MessageIsError = false;
        Message = message;
    }

    private void Failed(string message)
    {
        MessageIsError = true;
        Message = message;
    }

    /// <inheritdoc />
    public async Task<bool> SaveChangesAsync()
    {
        // Returns true when no dialog is left open: after a good save, after a refusal or failure,
        // or when none was open at all. It returns false when field errors keep the dialog open or
        // another save is already running.
        await ConfirmAsync();
        return !IsDialogOpen;
    }

    /// <inheritdoc />
    public void DiscardChanges() => CloseDialog();
}
