/*
 * Lists the shop's daily cloud backups and lets the owner force a new one. LoadAsync asks
 * IDailyBackups for the list and turns each day into a BackupDayRow of ready-formatted text. It
 * also records any problem and the last sync time. BackUpNowAsync forces a backup, turns the
 * outcome into a status sentence, then calls LoadAsync to refresh the list. Both methods share
 * IsBusy, which blocks the command and hides the empty wording while either is running.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pos.Core.Licensing;

namespace Pos.Presentation.Settings;

/// <summary>One line of the past-days list: date, time taken, size, which PC took it, and the one-tap restore.</summary>
public sealed record BackupDayRow(
    DailyBackupChoice Choice,
    string DayText,
    string TakenText,
    string SizeText,
    string FromText);

/// <summary>
/// The Backups page — the last week of the shop's cloud backups, one calendar day each.
/// The view model lists the days and takes a backup on demand; restoring a day is view-side.
/// </summary>
public sealed partial class BackupsViewModel(IDailyBackups backups) : ObservableObject
{
    /// <summary>
    /// Fixed en-US culture, so day names, times and decimal points read the same on every PC
    /// whatever its regional settings.
    /// </summary>
    private static readonly CultureInfo Display = CultureInfo.GetCultureInfo("en-US");
    private readonly IDailyBackups _backups = backups;

    public ObservableCollection<BackupDayRow> Rows { get; } = new();
    /// <summary>
    /// Changing IsBusy re-checks whether the command can run, so a second tap is refused while a
    /// load or a backup is in progress.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(BackUpNowCommand)), NotifyPropertyChangedFor(nameof(IsEmpty))]
    private bool _isBusy;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasProblem), nameof(IsEmpty))]
    private string? _problem;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasStatus))]
    private string? _status;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasLastSync))]
    private string? _lastSyncAt;
    [ObservableProperty]
    private bool _neverSynced;

    /// <summary>Nothing backed-up yet (and nothing is happening) — the friendly empty wording instead of an empty list.</summary>
    public bool IsEmpty => !IsBusy && Problem is null && Rows.Count == 0;
    public bool HasRows => Rows.Count > 0;
    public bool HasLastSync => LastSyncAt is not null;
    public bool HasProblem => Problem is not null;
    public bool HasStatus => Status is not null;
    public string Description =>
        "The whole shop is backed up to the cloud every few hours while POS Desktop is open, and changes are sent every "
        + "5 minutes. The last 7 days are kept. If this PC is lost or replaced, install POS Desktop on the new PC and "
        + "sign in as the owner: you can bring the shop back from one of these days there.";

    /// <summary>Reads the list of backups (a network call) and rebuilds the rows. Failures are a message.</summary>
    public async Task LoadAsync()
    {
        IsBusy = true;
        try
        {
            var list = await _backups.ListAsync();
            Problem = list.Problem;
            Rows.Clear();
            foreach (var day in list.Days)
            {
                // Sizes under 1,048,576 bytes show as whole KB and never less than 1: 500 bytes
                // gives 0.49, which rounds to 0 and is raised to "1 KB". 3,145,728 bytes shows as
                // "3.0 MB". The time taken is converted from UTC to this PC's local time.
                Rows.Add(new BackupDayRow(
                    day,
                    day.Day.ToString("ddd d MMM yyyy", Display),
                    day.TakenAtUtc.ToLocalTime().ToString("h:mm tt", Display),
                    day.SizeBytes < 1_048_576
                        ? $"{Math.Max(1d, Math.Round(day.SizeBytes / 1024d)).ToString("0", Display)} KB"
                        : $"{(day.SizeBytes / 1_048_576d).ToString("0.0", Display)} MB",
                    day.DeviceName));
            }
            LastSyncAt = list.LastSyncUtc?.ToLocalTime().ToString("h:mm tt, d MMM yyyy", Display);
            // NeverSynced is set only when no sync time came back and the list reported no
            // problem, so a failed listing is not shown as "never synced".
            NeverSynced = list.LastSyncUtc is null && list.Problem is null;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Rows are left as they stood when the exception was thrown.
            Problem = "The backups couldn't be listed. Try again in a moment.";
        }
        finally
        {
            IsBusy = false;
            // Editing the Rows collection raises no change for IsEmpty or HasRows, so both are
            // raised here by hand once the rows are rebuilt or the load fails.
            OnPropertyChanged(nameof(IsEmpty));
            OnPropertyChanged(nameof(HasRows));
        }
    }

    /// <summary>Takes a fresh backup now and refreshes the list.</summary>
    [RelayCommand(CanExecute = nameof(NotBusy))]
    private async Task BackUpNowAsync()
    {
        IsBusy = true;
        Status = "Backing up the shop…";
        try
        {
            // force: true requests a backup straight away instead of leaving it to the due check.
            var outcome = await _backups.RunIfDueAsync(force: true);
            Status = outcome.State switch
            {
                BackupState.UpToDate => "Backed up at " + DateTime.Now.ToString("h:mm tt", Display) + ".",
                BackupState.Busy => "Another counter is backing up right now. Try again in a minute.",
                BackupState.Offline => "No internet: the backup will be sent when this PC connects.",
                BackupState.NotIncluded => "Cloud backup isn't switched on for this shop. Contact us to turn it on.",
                _ => outcome.Message ?? "The backup couldn't be sent. Try again in a few minutes.",
            };
        }
        finally
        {
            // IsBusy is cleared before LoadAsync, which sets it again itself. An exception from
            // RunIfDueAsync is not caught here, so it skips the refresh.
            IsBusy = false;
        }
        await LoadAsync();
    }
    private bool NotBusy() => !IsBusy;
}
