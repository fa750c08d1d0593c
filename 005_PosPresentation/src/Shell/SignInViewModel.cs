/*
 * Drives the sign-in screen: LoadAsync fills the cashier list from the directory, picks a
 * selection and requests focus, and it is what first decides whether the add form is open. Digits
 * arrive through TypeDigit and Backspace, and OnPinChanged starts SignInAsync as soon as the PIN
 * passes CashierRules.IsPin with a cashier selected. A successful check hands the returned cashier
 * to the shared CashierSession, which also supplies the store and counter names. IsBusy is shared
 * by sign-in and adding, blocking both commands and the automatic sign-in while a directory call
 * is pending.
 */
using Pos.Core.Localization;
using Pos.Core.Staff;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Pos.Presentation.Shell;

/// <summary>Where the auto-focus should go on the sign-in screen.</summary>
public enum SignInFocus
{
    /// <summary>The cashier list.</summary>
    Cashiers,
    /// <summary>The PIN box.</summary>
    Pin,
    /// <summary>The name box of the add-a-cashier form.</summary>
    NewName,
    /// <summary>The PIN box of the add-a-cashier form.</summary>
    NewPin,
    /// <summary>The confirm box of the add-a-cashier form.</summary>
    ConfirmPin
}

/// <summary>
/// The identity gate's VM. Loads the store's cashiers, accepts a 4-digit PIN from the numeric pad or
/// the keyboard, and offers an inline add-a-cashier form for first-run setup. PIN verification and
/// adding go through <see cref="ICashierDirectory"/>.
/// </summary>
public sealed partial class SignInViewModel : ObservableObject
{
    /// <summary>
    /// Lists, verifies, adds and saves languages; every cashier shown or signed in comes from here.
    /// </summary>
    private readonly ICashierDirectory _directory;
    /// <summary>
    /// Receives the signed-in cashier and is read for the current cashier when saving a language.
    /// </summary>
    private readonly CashierSession _session;

    public SignInViewModel(ICashierDirectory cashiers, CashierSession session)
    {
        _directory = cashiers;
        _session = session;
    }

    /// <summary>Saves the display language for the signed-in cashier, if there is one.</summary>
    public async Task SaveLanguageAsync(UiLanguage language)
    {
        // With nobody signed in this does nothing.
        if (_session.Current is { } cashier)
        {
            try
            {
                // Cancellation still reaches the caller; any other exception is swallowed by the
                // filter below.
                await _directory.SetLanguageAsync(cashier.Id, language);
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                // best effort: a failed save leaves the sign-in untouched
            }
        }
    }

    /// <summary>Asks the view to move the keyboard focus. Raised from <see cref="LoadAsync"/>, when the add
    /// form opens or closes, after a cashier is added, and on a wrong PIN (back in the PIN box, ready to retype).</summary>
    public event Action<SignInFocus>? FocusRequested;

    /// <summary>
    /// Empty until LoadAsync succeeds; Title and CanCancelAdd read its Count.
    /// </summary>
    [ObservableProperty] private IReadOnlyList<CashierInfo> _cashiers = [];
    /// <summary>
    /// Any change of selection also clears the PIN and error through OnSelectedCashierChanged.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PinPrompt))]
    private CashierInfo? _selectedCashier;
    [ObservableProperty] private string _pin = string.Empty;
    [ObservableProperty] private string? _error;
    [ObservableProperty] private string? _loadError;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(Title), nameof(Subtitle), nameof(CanCancelAdd))]
    private bool _isAdding;
    [ObservableProperty] private string _newName = string.Empty;
    [ObservableProperty] private string _newPin = string.Empty;
    [ObservableProperty] private string _confirmPin = string.Empty;
    [ObservableProperty] private string? _newNameError;
    [ObservableProperty] private string? _newPinError;
    [ObservableProperty] private string? _confirmPinError;

    /// <summary>
    /// Re-queries both commands' CanExecute, so the sign-in and add commands are disabled during
    /// directory calls.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SignInCommand), nameof(AddCashierCommand))]
    private bool _isBusy;

    /// <summary>When true, every filled cell of <see cref="PinCells"/> carries its typed digit;
    /// when false, the cells show dots only.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PinCells))]
    private bool _showPin;

    /// <summary>The store this install is signed in to.</summary>
    public string StoreName => _session.StoreName;

    /// <summary>Which till this is, when the machine was registered as one. Null for an unregistered machine.</summary>
    public string? CounterName => _session.CounterName;

    /// <summary>
    /// For example, with the form open and zero cashiers loaded this reads "Add the first cashier";
    /// with one or more, "Add a cashier".
    /// </summary>
    public string Title => IsAdding ? (Cashiers.Count == 0 ? "Add the first cashier" : "Add a cashier") : "Sign in";

    public string Subtitle =>
        IsAdding ? "Cashiers sign in with their name and a 4-digit PIN." : "Choose your name, then type your 4-digit PIN.";

    /// <summary>Names the PIN owner above the box, so a PIN isn't typed for the wrong cashier.</summary>
    public string PinPrompt => SelectedCashier is { } c ? $"PIN for {c.Name}" : "PIN";

    /// <summary>Cancelling the add form only makes sense when there's a cashier to go back to.</summary>
    public bool CanCancelAdd => IsAdding && Cashiers.Count > 0;

    /// <summary>Which of the four cells to fill — derived from <see cref="Pin"/> so it can't drift behind
    /// what was typed; it notifies exactly when <see cref="Pin"/> does.</summary>
    public IReadOnlyList<bool> PinDots => [.. Enumerable.Range(0, 4).Select(i => i < Pin.Length)];

    /// <summary>One spec per cell for the PIN display: which ones hold a digit and, when
    /// <see cref="ShowPin"/> is on, the digit itself.</summary>
    public IReadOnlyList<PinCell> PinCells =>
        [.. Enumerable.Range(0, 4).Select(i =>
            new PinCell(i < Pin.Length, ShowPin && i < Pin.Length ? Pin[i].ToString() : null))];

    /// <summary>Reveals or hides every typed digit.</summary>
    [RelayCommand]
    private void ToggleShowPin()
    {
        // Toggling raises PinCells, so the cells switch between digits and dots immediately.
        ShowPin = !ShowPin;
    }

    /// <summary>Loads the store's cashiers fresh, opens the add form when there are none, picks the
    /// cashier to sign in and clears any typed PIN.</summary>
    public async Task LoadAsync()
    {
        // Cleared up front so a successful retry removes an earlier failure message.
        LoadError = null;
        try
        {
            Cashiers = await _directory.ListAsync();
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            LoadError = "Cashiers couldn't be loaded. Check the connection to the store database.";
            // On failure the previous list, selection, PIN and form state stay as they were and no
            // focus is requested.
            return;
        }

        // StoreName is read straight from the session, so the view is told to re-read it.
        OnPropertyChanged(nameof(StoreName));

        // A store with no cashiers forces the add form open.
        IsAdding = Cashiers.Count == 0;
        // Prefer the cashier already highlighted from a prior sign-in; otherwise a sole cashier.
        // Resolved against the just-fetched list, so the fresh cashier record is used, not a stale snapshot.
        SelectedCashier = Cashiers.FirstOrDefault(c => c.Id == SelectedCashier?.Id)
            ?? (Cashiers.Count == 1 ? Cashiers[0] : null);
        // When the selection resolves to an equal value the change hook doesn't run, so the PIN
        // and error are cleared here as well.
        Pin = string.Empty;
        Error = null;
        // Both depend on Cashiers.Count, which IsAdding's notification doesn't cover when IsAdding
        // keeps its value.
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(CanCancelAdd));
        // Empty store goes to the new-name box, no selection to the cashier list, otherwise
        // straight to the PIN box.
        FocusRequested?.Invoke(IsAdding ? SignInFocus.NewName
            : SelectedCashier is null ? SignInFocus.Cashiers
            : SignInFocus.Pin);
    }

    /// <summary>Pad button or a key (the view routes digits here) — ignores anything that wouldn't be a digit.</summary>
    public void TypeDigit(char digit)
    {
        // Non-digits, including non-ASCII digits, and a fifth digit are ignored; with Pin "123",
        // typing '4' gives "1234" and triggers the automatic sign-in.
        if (char.IsAsciiDigit(digit) && Pin.Length < 4)
        {
            Pin += digit;
        }
    }

    /// <summary>The view's Backspace key — one digit at a time, like the pad's.</summary>
    public void Backspace()
    {
        if (Pin.Length > 0)
        {
            // Drops the last character: "12" becomes "1".
            Pin = Pin[..^1];
        }
    }

    /// <summary>
    /// CanAct is re-checked whenever IsBusy changes.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanAct))]
    private async Task SignInAsync()
    {
        if (SelectedCashier is null)
        {
            Error = "Choose your name first";
            FocusRequested?.Invoke(SignInFocus.Cashiers);
            return;
        }

        // Reached by Enter or a pad tap with too few digits, since the automatic path only fires
        // on a passing PIN.
        if (!CashierRules.IsPin(Pin))
        {
            Error = "Enter a 4-digit PIN";
            FocusRequested?.Invoke(SignInFocus.Pin);
            return;
        }

        // Set before the await so OnPinChanged and the commands can't start a second check
        // meanwhile.
        IsBusy = true;
        try
        {
            // Null means the PIN was wrong; the returned record, not the selected one, goes into
            // the session.
            CashierInfo? signedIn = await _directory.VerifyAsync(SelectedCashier.Id, Pin);
            if (signedIn is null)
            {
                Error = "Wrong PIN. Try again.";
                // Clearing to empty runs OnPinChanged with length zero, which leaves the error
                // showing until typing resumes.
                Pin = string.Empty;
                FocusRequested?.Invoke(SignInFocus.Pin); // back in the box, ready to retype
                return;
            }

            Pin = string.Empty;
            _session.SignIn(signedIn);
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            // The typed PIN is kept, so the command can retry it once the connection is back.
            Error = "Couldn't check the PIN. Check the connection to the store database.";
        }
        finally
        {
            // Runs on every path, so a failed or wrong attempt always re-enables the commands.
            IsBusy = false;
        }
    }

    private bool CanAct() => !IsBusy;

    /// <summary>Opens the add-a-cashier form; only while the store has no cashiers yet.</summary>
    [RelayCommand]
    private void StartAdding()
    {
        if (Cashiers.Count > 0)
        {
            return; // adding from this screen is for first-run setup only
        }

        IsAdding = true;
        NewName = NewPin = ConfirmPin = string.Empty;
        NewNameError = NewPinError = ConfirmPinError = null;
        FocusRequested?.Invoke(SignInFocus.NewName);
    }

    [RelayCommand]
    private void CancelAdding()
    {
        // With no cashiers, closing the form would leave nothing to sign in as.
        if (!CanCancelAdd)
        {
            return;
        }

        IsAdding = false;
        FocusRequested?.Invoke(SelectedCashier is null ? SignInFocus.Cashiers : SignInFocus.Pin);
    }

    [RelayCommand(CanExecute = nameof(CanAct))]
    private async Task AddCashierAsync()
    {
        // All validation, including the confirm match, is left to the directory.
        IsBusy = true;
        try
        {
            AddCashierResult result = await _directory.AddAsync(NewName, NewPin, ConfirmPin);
            if (result is AddCashierResult.Invalid invalid)
            {
                // A field missing from the error map gets null, clearing any error it showed
                // before.
                NewNameError = invalid.Errors.GetValueOrDefault(CashierField.Name);
                NewPinError = invalid.Errors.GetValueOrDefault(CashierField.Pin);
                ConfirmPinError = invalid.Errors.GetValueOrDefault(CashierField.ConfirmPin);
                // Focus goes to the first failing field in form order; for a valid name but bad
                // PIN, that's the new-PIN box.
                FocusRequested?.Invoke(NewNameError is not null ? SignInFocus.NewName
                    : NewPinError is not null ? SignInFocus.NewPin
                    : SignInFocus.ConfirmPin);
                return;
            }

            // Any other result ends here with the form still open.
            if (result is not AddCashierResult.Added added)
            {
                return;
            }

            // The directory is its own source of truth; re-read it rather than trusting the input, so the
            // list only ever shows what was actually saved.
            Cashiers = await _directory.ListAsync();
            // Raises Title, Subtitle and CanCancelAdd, which now see the refreshed list.
            IsAdding = false;
            // Matched by id in the fresh list; the selection change clears any PIN left over.
            SelectedCashier = Cashiers.FirstOrDefault(c => c.Id == added.Cashier.Id);
            FocusRequested?.Invoke(SignInFocus.Pin);
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            // Shown under the name field since the form has no general error slot.
            NewNameError = "Couldn't save the cashier. Check the connection to the store database.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    partial void OnSelectedCashierChanged(CashierInfo? value)
    {
        Pin = string.Empty; // digits typed for one cashier's PIN mean nothing for another
        Error = null;
    }

    /// <summary>
    /// Runs on every Pin change, including clears made by this class.
    /// </summary>
    partial void OnPinChanged(string value)
    {
        // Both are computed from Pin, so they are raised alongside it.
        OnPropertyChanged(nameof(PinDots));
        OnPropertyChanged(nameof(PinCells));
        if (value.Length > 0)
        {
            Error = null; // clear a previous failure only once typing resumes
        }

        // Support both pad clicks and physical keypad entry: once the fourth digit lands, sign in
        // right away. Guarded by IsBusy to avoid double-firing a manual Enter / pad tap.
        if (CashierRules.IsPin(value) && SelectedCashier is not null && !IsBusy)
        {
            // Called directly, bypassing the command's CanExecute, hence the IsBusy check above;
            // the task is discarded and SignInAsync handles its own failures.
            _ = SignInAsync();
        }
    }

    /// <summary>
    /// Editing any form field clears that field's error, so a stale message never sits beside new
    /// input.
    /// </summary>
    partial void OnNewNameChanged(string value) => NewNameError = null;

    partial void OnNewPinChanged(string value) => NewPinError = null;

    partial void OnConfirmPinChanged(string value) => ConfirmPinError = null;
}
