/*
 * Defines an abstract view model that implements the Save/Discard contract the settings screen
 * calls (ISettingsSection) once for every section. SaveChangesAsync runs through the generated SaveCommand,
 * so IsBusy disables saving while SaveCoreAsync runs, and any exception becomes the SaveFailed
 * message. Subclasses call Changed from their setters, call Saved after a successful write, and
 * restore values in Reset. IsDirty notifications come only from these helpers.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Pos.Presentation.Settings;

/// <summary>
/// The shared shape of every editable settings section: the dirty flag, the busy-gated save command,
/// and the inline save/validation message — so the subclasses only state what makes them different
/// (how to load, validate, and apply).
/// </summary>
/// <remarks>
/// Save failures are caught here rather than propagating: the button's disabled state is the whole
/// guard against a double-click, and a thrown command would leave it unguarded. A save failure
/// leaves the fields the user typed in place, so fixing the connection needs no re-typing.
/// </remarks>
public abstract partial class SettingsFormViewModel : ObservableObject, ISettingsSection
{
    /// <summary>
    /// Wording for a save that couldn't reach the store database.
    /// </summary>
    public const string SaveFailed = "The changes couldn't be saved. Check the connection to the store database.";

    /// <summary>
    /// Wording for a panel that couldn't be filled from the store database.
    /// </summary>
    public const string LoadFailed = "These settings couldn't be loaded. Check the connection to the store database.";

    /// <summary>
    /// The inline text under the section. It is cleared by Changed and Discard, and set by Saved or
    /// by a failed save.
    /// </summary>
    [ObservableProperty]
    private string? message;

    /// <summary>
    /// Only a failed save sets this to true, and only Saved sets it back to false. Edits and
    /// discards leave it as it is.
    /// </summary>
    [ObservableProperty]
    private bool messageIsError;

    /// <summary>
    /// Why the panel has nothing to save with — "couldn't load" (retryable), never the pristine
    /// empty state. Null once the load succeeded.
    /// </summary>
    [ObservableProperty]
    private string? loadError;

    /// <summary>
    /// Each change re-queries SaveCommand's CanExecute, which is CanSave.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private bool isBusy;

    /// <summary>
    /// Loads the section's fields from the database.
    /// </summary>
    public abstract Task LoadAsync();

    public abstract bool IsDirty { get; }

    /// <summary>
    /// The section's entire save step: validate, write to the database and call <see cref="Saved"/>
    /// on success. Runs under the button's busy gate; an exception here shows the section's Save failure.
    /// </summary>
    protected abstract Task SaveCoreAsync();

    protected abstract void Reset();

    protected virtual void BusyChanged() { }

    /// <summary>
    /// This generated hook forwards to BusyChanged, so subclasses can react without touching the
    /// generated property.
    /// </summary>
    partial void OnIsBusyChanged(bool value) => BusyChanged();

    /// <summary>
    /// The screen's Save pipeline: runs the section's guarded save and reports whether it succeeded.
    /// </summary>
    public async Task<bool> SaveChangesAsync()
    {
        await SaveOnceAsync(SaveCommand);
        // Success means the section ended clean with no error flag. A save that threw leaves
        // MessageIsError true, so false comes back even if IsDirty reads false.
        return !IsDirty && !MessageIsError;
    }

    /// <summary>
    /// Runs a section's save command, or, while a save is already running, waits for it instead of
    /// starting a second one: ExecuteAsync itself ignores CanExecute.
    /// </summary>
    internal static async Task SaveOnceAsync(IAsyncRelayCommand save)
    {
        if (save.CanExecute(null))
        {
            await save.ExecuteAsync(null);
        }
        else if (save.ExecutionTask is { } running)
        {
            await running;
        }
    }

    /// <summary>
    /// The screen's Discard control: resets this section.
    /// </summary>
    public void DiscardChanges() => DiscardCommand.Execute(null);

    /// <summary>Call from every editable property setter.</summary>
    protected void Changed()
    {
        // Stale success or failure text disappears as soon as the user types. IsDirty is abstract
        // and computed, so its change notification must be raised by hand here.
        Message = null;
        OnPropertyChanged(nameof(IsDirty));
    }

    private bool CanSave() => !IsBusy;

    [RelayCommand(CanExecute = nameof(CanSave))]
    private async Task SaveAsync()
    {
        // This is set before the await, so the button disables before SaveCoreAsync starts.
        IsBusy = true;
        try
        {
            await SaveCoreAsync();
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // The typed fields stay as they are, so the save can be retried once the problem is fixed.
            MessageIsError = true;
            // Every exception except OutOfMemoryException, which the filter lets through, ends up
            // here instead of escaping the command.
            Message = SaveFailed;
        }
        finally
        {
            // The finally block re-enables Save after both success and failure.
            IsBusy = false;
        }
    }

    /// <summary>
    /// Revert to the loaded values.
    /// </summary>
    [RelayCommand]
    private void Discard()
    {
        // Reset changes the values IsDirty is computed from, hence the notification that follows.
        Reset();
        Message = null;
        OnPropertyChanged(nameof(IsDirty));
    }

    protected void Saved(string message)
    {
        // Clearing the error flag is what lets SaveChangesAsync report true after an earlier
        // failure.
        MessageIsError = false;
        Message = message;
        OnPropertyChanged(nameof(IsDirty));
    }
}
