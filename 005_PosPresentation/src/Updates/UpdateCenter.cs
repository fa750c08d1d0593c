/*
 * Runs the update check, prompt and download as an observable view model. A check sets Offer and
 * Phase. The commands then move Phase through Downloading to ReadyToRestart or Failed. The
 * computed properties read Phase, Offer and the watched transaction state to tell the view what to
 * show. Changes to Phase raise notifications for the dependent properties and refresh command
 * availability. Until Watch is called, no transaction counts as active, and app exit applies an
 * update only after a download has succeeded.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pos.Licensing;

namespace Pos.Presentation.Updates;

/// <summary>The single owner of update policy for POS Desktop — check, the optional prompt, and applying at the safe point.</summary>
public sealed partial class UpdateCenter : ObservableObject
{
    private readonly IAppUpdates _updates;
    private readonly IUpdatePreferences _preferences;
    /// <summary>
    /// Stays null until Watch is called, so until then IsTransactionActive is false and nothing
    /// gates the prompt or restart.
    /// </summary>
    private ITransactionState? _transactions;
    /// <summary>
    /// Set only by RemindLater and held in memory, so it silences background prompts for this
    /// session only, while a skipped version is kept through the preferences.
    /// </summary>
    private bool _remindLater;
    /// <summary>
    /// Set only after a download completes and never cleared, so OnAppClosing applies the update
    /// even if a later check changes Phase or Offer.
    /// </summary>
    private bool _downloaded;

    /// <summary>
    /// Almost every computed property below reads Phase, so this attribute list raises their
    /// notifications and re-evaluates the check and update commands on each change.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(CheckNowCommand), nameof(UpdateNowCommand)), NotifyPropertyChangedFor(
        nameof(StatusText), nameof(IsBusy), nameof(IsDownloading), nameof(IsReadyToRestart), nameof(CanRestartNow), nameof(IsPromptVisible),
        nameof(ShowChoices), nameof(ShowRequiredUpdate), nameof(ShowRetry), nameof(DialogTitle), nameof(WaitingForBill), nameof(CanCloseDialog))]
    private UpdatePhase _phase;

    [ObservableProperty, NotifyPropertyChangedFor(
        nameof(NewVersion), nameof(Notes), nameof(IsRequired), nameof(HasNotes), nameof(StatusText), nameof(RequiredMessage),
        nameof(ShowChoices), nameof(ShowRequiredUpdate), nameof(DialogTitle), nameof(CanCloseDialog))]
    private UpdateOffer? _offer;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ProgressText))]
    private int _progress;

    [ObservableProperty]
    private string? _error;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsPromptVisible))]
    private bool _isPromptOpen;

    [ObservableProperty]
    private DateTime? _lastCheckedUtc;

    /// <summary>
    /// StatusText reads this plain field, which is assigned before Phase changes so the StatusText
    /// notification raised by Phase shows the new reason.
    /// </summary>
    private string? _unavailableReason;

    public UpdateCenter(AppInfo app, IAppUpdates updates, IUpdatePreferences preferences)
    {
        App = app;
        _updates = updates;
        _preferences = preferences;
    }

    public AppInfo App { get; }

    public string CurrentVersion => App.Version;

    public string? NewVersion => Offer?.Version;

    public IReadOnlyList<string> Notes => Offer?.Notes ?? [];

    public bool HasNotes => Notes.Count > 0;

    public bool IsRequired => Offer?.Required == true;

    /// <summary>
    /// A required offer with a null or empty message falls back to the fixed sentence.
    /// </summary>
    public string? RequiredMessage => IsRequired
        ? Offer?.Message is { Length: > 0 } message ? message : "This update is required. Install it to keep using POS Desktop."
        : null;

    public bool IsBusy => Phase is UpdatePhase.Checking or UpdatePhase.Downloading;

    public bool IsDownloading => Phase == UpdatePhase.Downloading;

    public bool IsReadyToRestart => Phase == UpdatePhase.ReadyToRestart;

    public string ProgressText => $"Downloading… {Progress}%";

    public bool IsTransactionActive => _transactions?.HasActiveTransaction == true;

    /// <summary>The popup appears only outside a transaction; a download can start while billing and is quietly awaited.</summary>
    public bool IsPromptVisible => IsPromptOpen && (!IsTransactionActive || IsReadyToRestart || IsDownloading);

    public bool CanRestartNow => IsReadyToRestart && !IsTransactionActive;

    public string DialogTitle => Phase == UpdatePhase.ReadyToRestart ? "Update ready to install" : IsRequired ? "Update required" : "Software update available";

    public bool ShowChoices => Phase == UpdatePhase.Available && !IsRequired;

    public bool ShowRequiredUpdate => Phase == UpdatePhase.Available && IsRequired;

    public bool ShowRetry => Phase == UpdatePhase.Failed;

    public bool WaitingForBill => IsReadyToRestart && IsTransactionActive;

    /// <summary>
    /// When Available, the dialog closes unless the offer is required. In every other phase it
    /// closes except while downloading, so Failed and ReadyToRestart give true.
    /// </summary>
    public bool CanCloseDialog => Phase == UpdatePhase.Available ? !IsRequired : Phase != UpdatePhase.Downloading;

    public string StatusText => Phase switch
    {
        UpdatePhase.Checking => "Checking for updates…",
        UpdatePhase.UpToDate => "POS Desktop is up to date.",
        UpdatePhase.Available => $"Version {NewVersion} is available.",
        UpdatePhase.Downloading => ProgressText,
        UpdatePhase.ReadyToRestart => $"Version {NewVersion} is downloaded. Restart POS Desktop to finish, or it installs when you close the app.",
        UpdatePhase.Failed => Error ?? "The update couldn't be downloaded.",
        UpdatePhase.Unavailable => _unavailableReason ?? "Updates couldn't be checked.",
        _ => "Not checked yet.",
    };

    /// <summary>Watches active transactions so the prompt never opens — and a pending update never applies — mid-bill.</summary>
    public void Watch(ITransactionState transactions)
    {
        _transactions = transactions;
        // These properties depend on transaction state that no observable field tracks, so the
        // handler raises their notifications and re-evaluates restart by hand.
        transactions.TransactionStateChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(IsTransactionActive));
            OnPropertyChanged(nameof(IsPromptVisible));
            OnPropertyChanged(nameof(CanRestartNow));
            OnPropertyChanged(nameof(WaitingForBill));
            RestartNowCommand.NotifyCanExecuteChanged();
        };
    }

    /// <summary>The quiet startup check, after the sign-in screen is usable; shows the optional prompt only when it should.</summary>
    public async Task CheckInBackgroundAsync(CancellationToken ct = default)
    {
        // Does nothing while a check or download runs, and once an update is downloaded, so a
        // later check can't replace the ready state.
        if (IsBusy || Phase == UpdatePhase.ReadyToRestart)
        {
            return;
        }

        var offer = await CheckCoreAsync(ct);
        if (offer is null)
        {
            return;
        }

        // A required offer always prompts. Otherwise the prompt needs no earlier RemindLater and a
        // version other than the skipped one, compared case-insensitively, so skipped "2.4.0"
        // against offered "2.4.0" stays quiet.
        if (offer.Required || (!_remindLater && !string.Equals(offer.Version, _preferences.SkippedVersion, StringComparison.OrdinalIgnoreCase)))
        {
            IsPromptOpen = true;
        }
    }

    private bool CanCheckNow() => !IsBusy && Phase != UpdatePhase.ReadyToRestart;

    [RelayCommand(CanExecute = nameof(CanCheckNow))]
    private async Task CheckNowAsync()
    {
        // A manual check opens the prompt for any offer, ignoring both the remind-later flag and
        // the skipped version.
        var offer = await CheckCoreAsync(default);
        if (offer is not null)
        {
            IsPromptOpen = true;
        }
    }

    private async Task<UpdateOffer?> CheckCoreAsync(CancellationToken ct)
    {
        Error = null;
        Phase = UpdatePhase.Checking;
        UpdateCheckResult result;
        try
        {
            result = await _updates.CheckAsync(ct);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Any failure except OutOfMemoryException becomes an Unavailable result, so the check
            // never throws to the caller for ordinary errors.
            result = new UpdateCheckResult.Unavailable("Updates couldn't be checked. Check the internet connection and try again.");
        }

        // Recorded for every outcome, including failed checks.
        LastCheckedUtc = DateTime.UtcNow;
        switch (result)
        {
            case UpdateCheckResult.Available available:
                // Offer is set before Phase so the command availability re-evaluated by the Phase
                // change already sees the new offer.
                Offer = available.Offer;
                Phase = UpdatePhase.Available;
                return available.Offer;
            case UpdateCheckResult.UpToDate:
                Offer = null;
                Phase = UpdatePhase.UpToDate;
                return null;
            case UpdateCheckResult.Unavailable unavailable:
                _unavailableReason = unavailable.Reason;
                Phase = UpdatePhase.Unavailable;
                return null;
            default:
                return null;
        }
    }

    /// <summary>
    /// Failed is allowed so the same command serves as the retry, using the Offer kept from the
    /// check.
    /// </summary>
    private bool CanUpdateNow() => Offer is not null && Phase is UpdatePhase.Available or UpdatePhase.Failed;

    [RelayCommand(CanExecute = nameof(CanUpdateNow))]
    private async Task UpdateNowAsync()
    {
        Error = null;
        Progress = 0;
        Phase = UpdatePhase.Downloading;
        try
        {
            // Reported values are clamped, so 130 shows as 100 and -5 as 0. Progress<T> runs the
            // callback on the context captured when it is created.
            await _updates.DownloadAsync(new Progress<int>(p => Progress = Math.Clamp(p, 0, 100)), default);
            Progress = 100;
            _downloaded = true;
            Phase = UpdatePhase.ReadyToRestart;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Error is set before Phase so the StatusText notification raised by Failed shows this
            // message.
            Error = "The update couldn't be downloaded. Check the internet connection and try again. POS Desktop keeps working as it is.";
            Phase = UpdatePhase.Failed;
        }

        // CanRestartNow depends on Phase, but the Phase attribute doesn't list RestartNowCommand,
        // so it is refreshed here.
        RestartNowCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand]
    private void RemindLater()
    {
        // Required offers can't be deferred.
        if (IsRequired)
        {
            return;
        }

        _remindLater = true;
        IsPromptOpen = false;
    }

    [RelayCommand]
    private void Skip()
    {
        if (IsRequired || Offer is null)
        {
            return;
        }

        // The background check compares against this stored version, so the prompt returns only
        // for a different or required version.
        _preferences.SkippedVersion = Offer.Version;
        IsPromptOpen = false;
    }

    [RelayCommand(CanExecute = nameof(CanRestartNow))]
    private void RestartNow()
    {
        // Checks again because a transaction may have begun since the command's availability was
        // last evaluated.
        if (CanRestartNow)
        {
            _updates.RestartToApply();
        }
    }

    [RelayCommand]
    private void CloseDialog()
    {
        if (CanCloseDialog)
        {
            IsPromptOpen = false;
        }
    }

    /// <summary>App exit applies an already-downloaded update.</summary>
    public void OnAppClosing()
    {
        // Only a completed download is applied. A failed or unfinished one leaves the app as it
        // is.
        if (_downloaded)
        {
            _updates.ApplyWhenClosing();
        }
    }
}
